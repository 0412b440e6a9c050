/*
 * Invokes click as soon as a pointer is pressed on this object, without waiting for release.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

public class Clickable : MonoBehaviour, IPointerDownHandler
{
	public UnityEvent click;

    void IPointerDownHandler.OnPointerDown(PointerEventData eventData)
    {
        click.Invoke();
    }
}
