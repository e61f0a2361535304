/*
 * The state a caller sends with each request: three key/value arrays and an identifier. Beside it,
 * the kinds of change a Change can record.
 */
using System;

namespace PrinterHost
{
    [Serializable]
    public struct DriverState
    {
        public KeyAndValue[] SystemProperties;

        public KeyAndValue[] PropertyBag;

        public KeyAndValue[] Configuration;

        public Guid Id;
    }

    [Serializable]
    public enum ChangeType : int
    {
        Undefined = 0,
        AddedOrModified = 1,
        Deleted = 2,
        BeginUpdate = 3,
        Publish = 4,
        /// <summary>
        /// These four names are aliases that share values with the members above. For example, Add
        /// and AddedOrModified are both 1 and compare equal.
        /// </summary>
        Add = AddedOrModified,
        Remove = Deleted,
        BeginPropertyBagUpdate = BeginUpdate,
        EndPropertyBagUpdate = Publish
    }
}
