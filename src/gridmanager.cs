/*
 * Draws the slot ids from another InputNotifier as a grid of image cells and passes them on to its
 * own notify. Start assigns the source's notify to UpdateGrid, and SetInput and Enable pass
 * UpdateGrid to the source's Enable. Each update resizes the grid to one child per id, fills every
 * cell through SetSlot and drops cached sprites for ids that are gone.
 */
using UnityEngine;
using UnityEngine.UI;
using BelviRen;
using System;
using System.Collections.Generic;

public class GridManager : InputNotifier 
{
    public Text label;
    public InputNotifier input;
    public GameObject slotTemplate;
    public BouConverter bouConverter;
    public GridLayoutGroup grid;

    private List<int> inputIDs = new List<int>();
    private Dictionary<int, Sprite> sprites = new Dictionary<int, Sprite>();
    public override string port
    {
        get
        {
            if (input == null) return "";
            return input.port;
        }
    }
    public void SetInput(InputNotifier newInput)
    {
        if (input != null)
        {
            input.Disable();
        }

        input = newInput;
        input.Enable(UpdateGrid);

        label.text = (input == null)?"...":input.port; 
    }

    public void Start()
    {
        if(input != null)
        {
            // Routes a source set in the inspector to the grid without enabling it.
            input.notify = UpdateGrid;
            label.text = (input == null) ? "..." : input.port;
        }
    }

    private void SetSlot(int which, int id)
    {
        Transform holder = grid.transform.GetChild(which);
        if (holder == null) return;


        Image image = holder.GetComponent<Image>();
        Text text = holder.GetComponentInChildren<Text>(true);
        // An id that is neither cached nor known to the converter hides the cell and clears its
        // sprite.
        if(!sprites.ContainsKey(id) && !bouConverter.has(id))
        {
            image.color = Colors.invisible;
            image.sprite = null;
        }
        else
        {
            if (!sprites.ContainsKey(id))
            {
                // The converter's result is cached even when null, so an id without a sprite is
                // not looked up again while it stays on the grid.
                sprites.Add(id, bouConverter.getSprite(id));
            }
            Sprite cache = sprites[id];
            // A null sprite only hides the cell; the previous sprite stays assigned.
            if (cache == null) image.color = Colors.invisible;
            else
            {
                image.color = Colors.visible;
                image.sprite = cache;
            }
        }

        text.text = id.ToString();
    }

    /// <summary>
    /// Used for a zero count: zeroes any ids still held and empties the sprite cache, so sprites
    /// are fetched again.
    /// </summary>
    private void ClearGrid()
    {
        for(int i = 0; i < inputIDs.Count; i++)
        {
            inputIDs[i] = 0;
        }
        sprites.Clear();
    }

    public void UpdateGrid(int count = 0, int[] slots = null, string error = null)
    {
        try
        {
            label.text = (input == null) ? "..." : input.port;

            // A null slots array, as sent with errors, empties the grid.
            inputIDs = (slots == null) ? new List<int>() :new List<int>(slots);


            if (error == null)
            {
                if (label.color != Colors.black) label.color = Colors.black;
            }
            else
            {
                if (label.color != Colors.red) label.color = Colors.red;
                // An error replaces the port name with its text in red; the next call without an
                // error restores black and the port name.
                label.text = error;
            }

            if(count == 0)
            {
                ClearGrid();
            }
            if (grid.transform.childCount != inputIDs.Count)
            {

                int from = grid.transform.childCount;
                int to = inputIDs.Count;
                if (from < to)
                {
                    for (int i = from; i < to; i++)
                    {
                        Instantiate(slotTemplate, Vector3.zero, Quaternion.identity, grid.transform);
                    }
                }
                else if (from > to)
                {
                    for (int i = to; i < from; i++)
                    {
                        if (grid.transform.childCount <= i) return;
                        Transform node = grid.transform.GetChild(i);
                        if (node != null)
                        {
                            // Destroy takes effect only at the end of the frame, so the cell is
                            // also hidden now; childCount does not drop during this loop.
                            node.gameObject.SetActive(false);
                            Destroy(node.gameObject);
                        }
                    }

                }

            }


            // Cells are filled by index, so the first inputIDs.Count children show the ids in
            // order.
            for (int i = 0; i < inputIDs.Count; i++)
            {
                SetSlot(i, inputIDs[i]);
            }

            // Cached sprites for ids no longer shown are dropped; for example, with 5 and 9 cached
            // and new ids [9], 5 is removed.
            List<int> keys = new List<int>(sprites.Keys);
            for (int i = 0; i < keys.Count; i++)
            {
                if (inputIDs.IndexOf(keys[i]) < 0)
                {
                    sprites.Remove(keys[i]);
                }
            }
        }
        catch(Exception e)
        {
            // A failure turns the label red and is logged, and whatever inputIDs holds is still
            // forwarded below.
            if (label.color != Colors.red) label.color = Colors.red;
            Debug.LogWarningFormat("{0}@GridManager.UpdateGrid: {1}", e.GetType().Name, e.Message);
            Logger.log(string.Format("{0}@GridManager.UpdateGrid: {1}", e.GetType().Name, e.Message));
        }
        if (notify != null) notify(inputIDs.Count, inputIDs.ToArray());
    }

    public int RemoveLast()
    {
        // Only a ManualInserter source supports removal; it notifies its own listener, which
        // redraws the grid when that listener is UpdateGrid.
        ManualInserter man = input.GetComponent<ManualInserter>();
        if (man != null)
            return man.RemoveLast();
        return 0;
    }
    public override void Enable(NotifySlotChanges notifyWho = null)
    {
        // A new listener first disables the source, so the source is enabled again below from a
        // stopped state.
        if (notifyWho != null)
        {
            input.Disable();
            notify = notifyWho;
        }

        // Listens too when the input is a serial listener (with no port name it opens
        // Settings.portName, or tries each port in turn).
        input.Enable(UpdateGrid, true);
    }
    public override void Disable()
    {
        if (input != null)
            input.Disable();
    }
}
