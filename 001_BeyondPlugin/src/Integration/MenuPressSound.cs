/*
 * Replaces a button's native ButtonSfx handling with sounds played on left press or on submit.
 * Install adds the component once per button and takes the first sound and vibration prefabs found
 * among ButtonSfx components in the button and its children, inactive ones included. It then
 * disables those components. Play spawns the prefabs only while the button is active and
 * interactable.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Beyond.Plugin.Integration;

/// <summary>
/// Plays the button's ButtonSfx prefabs on press and disables the native
/// ButtonSfx components.
/// </summary>
internal sealed class MenuPressSound : MonoBehaviour,
    IPointerDownHandler, ISubmitHandler
{
    private Button _button = null!;
    private GameObject? _sound;
    private GameObject? _vibration;

    internal static void Install(Button button)
    {
        if (button.GetComponent<MenuPressSound>() != null)
            return;

        var component = button.gameObject.AddComponent<MenuPressSound>();
        component._button = button;
        foreach (var sound in button.GetComponentsInChildren<ButtonSfx>(true))
        {
            // ??= keeps the first non-null prefab found, while every ButtonSfx is still disabled.
            component._sound ??= sound.m_sfxPrefab;
            component._vibration ??= sound.m_sfxPrefabVibrationOnly;
            sound.enabled = false;
        }
    }

    public void OnPointerDown(PointerEventData data)
    {
        if (data.button == PointerEventData.InputButton.Left)
            Play();
    }

    public void OnSubmit(BaseEventData data) => Play();

    private void Play()
    {
        if (!_button.IsActive() || !_button.IsInteractable())
            return;
        if (_sound != null)
            UnityEngine.Object.Instantiate(_sound);
        if (_vibration != null)
            UnityEngine.Object.Instantiate(_vibration);
    }
}
