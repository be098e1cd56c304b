// Stand-in for the optional hook mod that the horn's plug-in finds by reflection: it keeps the offset
// and rotation given for each item name, where that mod's hooks would read them.
using System.Collections.Generic;
using UnityEngine;

namespace HooksHangMore
{
    public static class HHM_Plugin
    {
        public static readonly Dictionary<string, Vector3[]> attachedOffsets = new Dictionary<string, Vector3[]>();

        // True when the item had no offset before.
        public static bool AddAttachedOffset(string itemName, Vector3 offset, Vector3 rotation)
        {
            bool added = !attachedOffsets.ContainsKey(itemName);
            attachedOffsets[itemName] = new[] { offset, rotation };
            return added;
        }
    }
}
