// Stand-in for the Unity engine's UI, event, audio and text parts (UnityEngine.UI, UnityEngine.EventSystems,
// UnityEngine.Audio, TMPro) and its sprites, cameras and audio sources: plain components whose fields
// hold what is set.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public class RectOffset { public int left, right, top, bottom; public RectOffset() { } public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; } }
    /// Screen and rect conversions with no camera: screen points are the canvas's own units.
    public static class RectTransformUtility
    {
        /// <summary>
        /// Ignores the camera and drops z, unlike Unity, which projects the point through the
        /// camera.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) { return new Vector2(worldPoint.x, worldPoint.y); }
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // Subtracts only the rect's position, ignoring pivot, rotation, scale and camera, and
            // always reports success, unlike Unity, which returns false when the point cannot be
            // projected onto the rect plane.
            localPoint = screenPoint - new Vector2(rect.position.x, rect.position.y);
            return true;
        }
    }
    public class Sprite : Object { }
    public class Texture2D : Object { }
    public class Camera : Behaviour { public static Camera main; }
    /// <summary>
    /// ForceUpdateCanvases does nothing here.
    /// </summary>
    public class Canvas : Behaviour { public static void ForceUpdateCanvases() { } public int sortingOrder; public bool overrideSorting; }
    public class CanvasGroup : Component { public float alpha = 1f; public bool interactable = true, blocksRaycasts = true, ignoreParentGroups; }
    public interface ICanvasRaycastFilter { bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera); }
    public class AudioClip : Object { public float length; }
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, spatialBlend = 1f, pitch = 1f;
        public bool playOnAwake = true, loop;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        /// Every clip played, in order.
        public readonly List<AudioClip> Played = new List<AudioClip>();
        /// <summary>
        /// Only records the clip; no sound is produced.
        /// </summary>
        public void Play() { if (clip != null) Played.Add(clip); }
        public void PlayOneShot(AudioClip c) { Played.Add(c); }
        public void PlayOneShot(AudioClip c, float volumeScale) { Played.Add(c); }
        public void Stop() { }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
    public class AudioMixer : Object
    {
        public readonly List<AudioMixerGroup> Groups = new List<AudioMixerGroup>();
        public AudioMixerGroup[] FindMatchingGroups(string path) { return Groups.Where(g => g.name.Contains(path)).ToArray(); }
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData { }
    public class PointerEventData : BaseEventData { public Vector2 position; }
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData e); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData e); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData e); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData e); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData e); }
    public class EventSystem : Behaviour
    {
        public static EventSystem current;
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject go)
        {
            var old = currentSelectedGameObject;
            if (old == go) return;
            currentSelectedGameObject = go;
            if (old != null) foreach (var h in old.GetComponents<IDeselectHandler>()) h.OnDeselect(new BaseEventData());
            if (go != null) foreach (var h in go.GetComponents<ISelectHandler>()) h.OnSelect(new BaseEventData());
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour { public Color color = Color.white; public bool raycastTarget = true; public RectTransform rectTransform => transform as RectTransform; }
    public class Image : Graphic { public Sprite sprite; public float fillAmount = 1f; public enum Type { Simple, Sliced, Filled } public Type type; public bool preserveAspect; }
    public class Text : Graphic { public string text = ""; public int fontSize = 14; }
    public class LayoutGroup : Behaviour { public RectOffset padding = new RectOffset(); public TextAnchor childAlignment; }
    public class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childControlWidth, childControlHeight, childForceExpandWidth = true, childForceExpandHeight = true;
    }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class GridLayoutGroup : LayoutGroup { public int constraintCount; public Vector2 cellSize, spacing; }
    public class ContentSizeFitter : Behaviour { public enum FitMode { Unconstrained, MinSize, PreferredSize } public FitMode horizontalFit, verticalFit; }
    /// Without a renderer there is no layout pass to run; sizes stay as set.
    public static class LayoutRebuilder { public static void ForceRebuildLayoutImmediate(RectTransform rect) { } }
    public class LayoutElement : Behaviour { public float minWidth = -1, minHeight = -1, preferredWidth = -1, preferredHeight = -1, flexibleWidth = -1, flexibleHeight = -1; public bool ignoreLayout; }
    public class Selectable : Behaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
        public void Select() { EventSystems.EventSystem.current?.SetSelectedGameObject(gameObject); }
    }
    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }
    public class Toggle : Selectable
    {
        public class ToggleEvent : Events.UnityEvent<bool> { }
        bool _on;
        public ToggleEvent onValueChanged = new ToggleEvent();
        public bool isOn { get => _on; set { if (_on == value) return; _on = value; onValueChanged.Invoke(value); } }
        public void SetIsOnWithoutNotify(bool value) { _on = value; }
    }
    public class ScrollRect : Behaviour { public RectTransform content, viewport; public float verticalNormalizedPosition = 1f; public bool horizontal, vertical = true; }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        readonly List<Action> _calls = new List<Action>();
        public void AddListener(Action call) { _calls.Add(call); }
        public void RemoveListener(Action call) { _calls.Remove(call); }
        public void RemoveAllListeners() { _calls.Clear(); }
        public void Invoke() { foreach (var c in _calls.ToList()) c(); }
    }
    public class UnityEvent<T>
    {
        readonly List<Action<T>> _calls = new List<Action<T>>();
        public void AddListener(Action<T> call) { _calls.Add(call); }
        public void RemoveListener(Action<T> call) { _calls.Remove(call); }
        public void RemoveAllListeners() { _calls.Clear(); }
        public void Invoke(T value) { foreach (var c in _calls.ToList()) c(value); }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right, TopLeft, Top, MidlineLeft, Midline, MidlineRight, BottomLeft }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public float fontSize = 14f;
        public TextAlignmentOptions alignment;
        public TextOverflowModes overflowMode;
        public FontStyles fontStyle;
        public bool enableWordWrapping = true, richText = true;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        /// <summary>
        /// An estimate from font size and line count, unlike TextMeshPro, which measures laid-out
        /// glyphs; for example, fontSize 10 with one newline gives 10 * 1.2 * 2 = 24.
        /// </summary>
        public float preferredHeight => fontSize * 1.2f * (1 + text.Count(ch => ch == '\n'));
        public float preferredWidth => fontSize * 0.5f * text.Length;
        public void SetText(string value) { text = value; }
    }
    public class TextMeshProUGUI : TMP_Text { }
}
