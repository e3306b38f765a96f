/*
 * Fills the Dropdown on the same GameObject with the system's serial port names, once in Awake and
 * again on each click. Each refresh also replaces DeviceProbe2's shared port cache, which
 * ActionConnect takes its port name from.
 */
using UnityEngine;
using UnityEngine.UI;
using System.IO.Ports;
using System.Collections.Generic;
using UnityEngine.EventSystems;

public class PortList2 : MonoBehaviour, IPointerClickHandler
{
    private Dropdown dropdown;
    private List<Dropdown.OptionData> options;

    private void UpdateList()
    {
        options.Clear();
        foreach (string pn in DeviceProbe2.GetPortNames(true))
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
