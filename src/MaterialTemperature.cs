/*
 * One configured material, keyed by m_ID, with an integer name, an icon and named slice
 * parameters.
 */
using System.Collections.Generic;

public class MaterialTemperature
{
    public string m_ID;
    public int m_Name;
    public string m_Icon;
    public Dictionary<string, string> profile;
}
