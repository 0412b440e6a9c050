/*
 * Keeps six text fields and a toggle in step with the transform of StlModel.Selected, in both
 * directions. Awake hooks each field's onEndEdit through Bind, so a finished edit writes one
 * parsed number into one part of the transform. Update copies the transform back into the fields
 * every frame, so a change from anywhere shows on the next frame. While no model is picked, edits
 * are dropped and the fields keep their last text.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows and edits the picked model: position on the bed, turn in degrees, scale and lay-flat.
/// </summary>
public class ModelPanel : MonoBehaviour
{
    public InputField posX, posY, rotX, rotY, rotZ, scale;
    public Toggle layFlat;

    void Awake()
    {
        // Only the edited component changes; the other two are read back from the current
        // position, so setting x leaves y and z where they were.
        Bind(posX, (t, v) => t.localPosition = new Vector3(v, t.localPosition.y, t.localPosition.z));
        Bind(posY, (t, v) => t.localPosition = new Vector3(t.localPosition.x, v, t.localPosition.z));
        Bind(rotX, (t, v) => t.localEulerAngles = new Vector3(v, t.localEulerAngles.y, t.localEulerAngles.z));
        Bind(rotY, (t, v) => t.localEulerAngles = new Vector3(t.localEulerAngles.x, v, t.localEulerAngles.z));
        Bind(rotZ, (t, v) => t.localEulerAngles = new Vector3(t.localEulerAngles.x, t.localEulerAngles.y, v));
        // One number scales all three axes alike, so "2" gives (2, 2, 2); Update shows only x
        // back.
        Bind(scale, (t, v) => t.localScale = new Vector3(v, v, v));
        layFlat.onValueChanged.AddListener(v =>
        {
            if (StlModel.Selected != null)
            {
                StlModel.Selected.MarkFloor = v;
            }
        });
    }

    void Bind(InputField field, Action<Transform, float> edit)
    {
        field.onEndEdit.AddListener(text =>
        {
            // Text that does not parse in the current culture, such as "abc", is ignored and
            // leaves the model as it was.
            if (StlModel.Selected != null && float.TryParse(text, out float value))
            {
                edit(StlModel.Selected.transform, value);
            }
        });
    }

    // The fields follow the picked model, whatever turned or moved it.
    void Update()
    {
        var model = StlModel.Selected;
        if (model == null)
        {
            return;
        }
        var t = model.transform;
        posX.text = t.localPosition.x.ToString("0.##");
        posY.text = t.localPosition.y.ToString("0.##");
        // localEulerAngles reads back in the range 0 to 360, so typing -90 shows as 270 on the
        // next frame.
        rotX.text = t.localEulerAngles.x.ToString("0.#");
        rotY.text = t.localEulerAngles.y.ToString("0.#");
        rotZ.text = t.localEulerAngles.z.ToString("0.#");
        scale.text = t.localScale.x.ToString("0.##");
        // Setting isOn raises onValueChanged only when the state flips, and the handler then
        // writes back the same MarkFloor value it was read from.
        layFlat.isOn = model.MarkFloor;
    }

    public void Show()
    {
        gameObject.SetActive(true);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }
}
