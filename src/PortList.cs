/*
 * Fills the Dropdown on the same GameObject with the names returned by
 * DeviceProbe.GetPortNames(true), once in Awake and again on each click. It needs that Dropdown
 * component. The options list is made once and cleared in place before each refill.
 */
using UnityEngine;
using UnityEngine.UI;
using System.IO.Ports;
using System.Collections.Generic;
using UnityEngine.EventSystems;

public class PortList : MonoBehaviour, IPointerClickHandler
{
    private Dropdown dropdown;
    private List<Dropdown.OptionData> options;

    private void UpdateList()
    {
        options.Clear();
        foreach (string pn in DeviceProbe.GetPortNames(true))
        {
            options.Add(new Dropdown.OptionData(pn));
        }

        dropdown.options = options;
    }

    private void Awake()
    {
        dropdown = GetComponent<Dropdown>();
        options = new List<Dropdown.OptionData>();
        UpdateList();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        UpdateList();// handles when drop down list is refreshed
    }
}
