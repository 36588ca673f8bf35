/*
 * Forwards pointer enter and exit on a prophecy choice to ProphecyView.HoverChoice, passing itself
 * so the view can read its heading, description and slot.
 */
using Beyond.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Beyond.Plugin.Runtime;

internal sealed class ProphecyChoiceHover : MonoBehaviour,
    IPointerEnterHandler, IPointerExitHandler
{
    internal string Heading = "", Description = "";
    internal int Slot = -1;

    public void OnPointerEnter(PointerEventData eventData)
    { ProphecyView.HoverChoice(this, true); }

    public void OnPointerExit(PointerEventData eventData)
    { ProphecyView.HoverChoice(this, false); }

    /// <summary>
    /// Also ends the hover when the element is disabled.
    /// </summary>
    private void OnDisable()
    { ProphecyView.HoverChoice(this, false); }
}
