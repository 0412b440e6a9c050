/*
 * One configured printer: name, integer name id, icon name, build size, material ids and named
 * slice parameters.
 */
using System.Collections.Generic;
using UnityEngine;

public class Machine
{
    public string name;
    public int nameid;
    public string icon;
    public Vector3 size;
    public string[] materials;
    public Dictionary<string, string> profile;
}
