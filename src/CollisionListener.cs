/*
 * Relays 2D trigger enter and exit events from this object's collider to the Piece found on it or
 * an ancestor, and adds an EntityScreenManager to the object on Awake.
 */
using UnityEngine;
using BelviRen;
public class CollisionListener : MonoBehaviour
{
    public Piece parent;
    void Awake()
    {
        parent = GetComponentInParent<Piece>();
        gameObject.AddComponent<EntityScreenManager>();
        if (parent == null)
        {
            Debug.LogError("Error@CollisionListener.Awake: Unable to find the Entry script in a parent.");
        }
    }
    private void OnTriggerEnter2D(Collider2D collision)
    {
        if (parent != null)
            parent.OnTriggerEnter2D(collision);
    }
    private void OnTriggerExit2D(Collider2D collision)
    {
        if (parent != null)
            parent.OnTriggerExit2D(collision);
    }
}
