/*
 * Flattens objects into dictionaries of name to value by reading every public property through
 * reflection, once per item for lists.
 */
using System.Collections.Generic;
using System.Linq;

namespace Evmeria.Business.Framework.Reflection
{
    /// <summary>
    /// Turns objects into dictionaries of public property name to value
    /// </summary>
    public static class EvmeriaReflection
    {
        public static Dictionary<string, object> GeneratePropertyValueDictionary(object item)
        {
            // GetType gives the runtime type, so a subclass's properties are included even when
            // the object is passed as a base type. A null item throws.
            return item.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(item));
        }

        public static List<Dictionary<string, object>> GeneratePropertyValueDictionaryCollection<T>(List<T> items)
        {
            return items.Select(item => GeneratePropertyValueDictionary(item)).ToList();
        }
    }
}
