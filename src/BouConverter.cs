using System.Collections.Generic;
using UnityEngine;
using BelviRen;

/// <summary>
/// Maps board ids to figures for the first program: each pair holds an id and the figure shown for
/// it. The stage destroys the figures it removes, so every request gets a new copy.
/// </summary>
public class BouConverter : MonoBehaviour {
    [System.Serializable]
    public class BouToBeyBou {
        public int id;
        public Bou bou;
    }

    public List<BouToBeyBou> pairs = new List<BouToBeyBou>();

    private BouToBeyBou find(int id) {
        return pairs.Find(p => p.id == id && p.bou != null);
    }

    public bool has(int id) {
        return find(id) != null;
    }

    public Sprite getSprite(int id) {
        BouToBeyBou pair = find(id);
        return pair == null ? null : pair.bou.sprite;
    }

    /// <summary>
    /// A new, inactive copy of the figure for that id, or null for an id it does not know.
    /// </summary>
    public Bou getBeyBou(int id) {
        BouToBeyBou pair = find(id);
        if (pair == null) {
            return null;
        }
        GameObject copy = Instantiate(pair.bou.gameObject);
        copy.SetActive(false);
        return copy.GetComponent<Bou>();
    }
}
