// Stand-in for the White Knuckle game's ObjectTagger: the tags an object carries.
using System.Collections.Generic;
using UnityEngine;

public class ObjectTagger : MonoBehaviour
{
    public List<string> tags = new List<string>();

    public bool HasTag(string tag) => tags.Contains(tag);
    public void AddTag(string tag) { if (!tags.Contains(tag)) tags.Add(tag); }

    public bool HasTagInList(IEnumerable<string> list)
    {
        if (list == null) return false;
        foreach (string t in list) if (tags.Contains(t)) return true;
        return false;
    }

    // Whether the object (or a parent) carries one of the tags, and which tagger does.
    public static bool TagCheck(GameObject go, IEnumerable<string> list, out ObjectTagger tagger)
    {
        tagger = go == null ? null : go.GetComponentInParent<ObjectTagger>();
        return tagger != null && tagger.HasTagInList(list);
    }
}
