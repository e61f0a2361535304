/*
 * Attribute for classes and properties that carries a path string; the parameterless form sets the
 * path to an empty string.
 */
using System;

namespace GARMETEC.NGW.Services.Settings
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public class PersistableAttribute : Attribute
    {
        private string m_Path;

        public PersistableAttribute(string path)
        {
            m_Path = path;
        }

        public PersistableAttribute()
        {
            m_Path = "";
        }

        public string Path
        {
            get {return m_Path;}
        }
    }
}
