using UnityEngine;

/// <summary>
/// Puts the view camera at one of its preset views of the bed, looking at the bed's centre.
/// </summary>
public class ModelController : MonoBehaviour
{
    // Turns of the camera: 0 from the front and above, 1 from the top, 2 from the front, 3 from the side.
    static readonly Vector3[] views = { new Vector3(30, 0, 0), new Vector3(90, 0, 0), new Vector3(0, 0, 0), new Vector3(0, 90, 0) };

    public float distance = 250;

    public void SetCamera(int index)
    {
        var view = Camera.main.transform;
        view.localRotation = Quaternion.Euler(views[index]);
        view.localPosition = view.localRotation * new Vector3(0, 0, -distance);
    }
}
