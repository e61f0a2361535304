/*
 * Flattens dictionaries into KeyAndValue arrays. GetSystemProperties first copies the system
 * properties into a Hashtable so that it can reuse GetValues.
 */
using System.Collections;
using GARMETEC.Service.Api;
using PrinterHost;

namespace OopDriver
{
    /// <summary>
    /// Converts dictionaries to KeyAndValue arrays (because contents of dictionaries can't be marshalled)
    /// </summary>
    public static class DictionaryUtils
    {
        public static KeyAndValue[] GetValues(IDictionary dict)
        {
            KeyAndValue[] kv = new KeyAndValue[dict.Count];

            int i=0;
            foreach(DictionaryEntry de in dict)
            {
                KeyAndValue kav = new KeyAndValue();
                
                // Every key must be a string, or the cast throws InvalidCastException; values,
                // including null, pass through unchanged.
                kav.Key = (string)de.Key;
                kav.Value = de.Value;
                
                // The array is sized from Count and filled in enumeration order, so an empty
                // dictionary gives an empty array.
                kv[i++] = kav;
            }

            return kv;
        }

        public static KeyAndValue[] GetSystemProperties(ISystemProperties sysprops)
        {
            Hashtable hash = new Hashtable();

            foreach(string key in sysprops.Keys)
            {
                hash[key] = sysprops[key];
            }

            return GetValues(hash);
        }
    }
}
