/*
 * Lets the user build a slot list by hand. The dropdown offers each converter pair that has a bou,
 * Put appends the chosen pair's id, and RemoveLast or Clear shrink the list. Each change is passed
 * to notify as a count plus an array copy.
 */
using BelviRen;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ManualInserter : InputNotifier
{
    private Dropdown dropdown = null;
    private Button button = null;

    public BouConverter bouConverter = null;

    private List<int> slots = new List<int>();
    public override string port
    {
        get
        {
            return "Manual";
        }
    }
    public void Start()
    {
        // Repeated Start calls do nothing once both controls have been found.
        if (dropdown != null && button != null) return;
        dropdown = GetComponentInChildren<Dropdown>();
        button = GetComponentInChildren<Button>();
        if(bouConverter == null)
        {
            // Without a converter there is nothing to offer, so both controls are disabled.
            dropdown.interactable = false;
            button.interactable = false;
            return;
        }

        List<Dropdown.OptionData> options = new List<Dropdown.OptionData>();

        foreach(BouConverter.BouToBeyBou pair in bouConverter.pairs)
        {
            // Pairs without a bou are skipped; Put skips them too, so option i is the i-th pair with a bou.
            if (pair.bou == null) continue;
            options.Add( new Dropdown.OptionData(pair.bou.title, pair.bou.sprite));
        }
        dropdown.options = options;

        // Shows the sprite of the currently selected option on the button.
        Select();
    }

    public void Select()
    {
        Image image = button.GetComponent<Image>();
        try
        {
            image.sprite = dropdown.options[dropdown.value].image;
        }
        catch
        {
            // Any failure, such as an empty options list making the index out of range, leaves the
            // button without a sprite.
            image.sprite = null;
        }
    }

    public void Put()
    {
        try
        {
            // Looks up the pairs with a bou, as the options were built, by dropdown index; an
            // out-of-range index is caught and logged.
            slots.Add(bouConverter.pairs.FindAll(p => p.bou != null)[dropdown.value].id);
            notify(slots.Count, slots.ToArray());
        }
        catch(Exception e)
        {
            Debug.LogWarningFormat("{0}@ManualInserter.Put: {1}", e.GetType(), e.Message);
        }
        // Runs even after a failed Put, so the button does not keep the UI selection after a
        // click.
        EventSystem.current.SetSelectedGameObject(null);

    }

    public void Clear()
    {
        slots.Clear();
        notify(0);
    }

    public int RemoveLast()
    {
        if (slots.Count < 1) return 0;

        int index = slots.Count - 1;
        int value = slots[index];

        slots.RemoveAt(index);

        if(notify != null)
        {
            notify(slots.Count, slots.ToArray());
        }
        // For example, with slots [3, 7] it notifies (1, [3]) and returns 7; an empty list returns
        // 0 and sends nothing.
        return value;

    }
}
