/*
 * Bundles three arrays of changes, one for each kind of property set.
 */
using System;

namespace PrinterHost
{
    [Serializable]
    public struct CallResult
    {
        public Change[] SystemProperties;

        public Change[] PropertyBag;

        public Change[] Configuration;
    }
}
