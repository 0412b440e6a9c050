using System;
using UnityEngine;

/// <summary>
/// The 3D view: a left click casts a ray from the view camera through the pointer and raises OnClick
/// with the hit, which is empty when nothing is under the pointer.
/// </summary>
public class ModelViewer : MonoBehaviour
{
    public event Action<RaycastHit> OnClick;

    void Update()
    {
        if (Input.GetMouseButtonDown(0))
        {
            Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out RaycastHit hit);
            OnClick?.Invoke(hit);
        }
    }
}
