/*
 * A Yes/No confirm box whose UI Ensure builds once, on the first Show, as a screen-overlay canvas
 * that survives scene loads, with a dimming layer behind a small panel. Show stores the callback
 * and body text and activates the canvas. Tick polls the keyboard: Escape or N calls Hide, Return
 * or Y calls Yes. The on-screen buttons call the same Yes and Hide. IsOpen is true only while that
 * canvas is active.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Pelsavex.ChestLootRoll;

// Minimal Yes/No confirm for share-all. Screen-space so it is same on every HUD.
internal static class ConfirmDialog
{
    /// <summary>
    /// Holds the whole canvas, not just the panel, so one SetActive shows or hides the dim layer
    /// and the panel together.
    /// </summary>
    private static GameObject _root;
    private static Text _body;
    /// <summary>
    /// Set by Show and cleared by every Hide, so a callback can never fire after the dialog has
    /// been closed.
    /// </summary>
    private static System.Action _onYes;

    internal static bool IsOpen => _root != null && _root.activeSelf;

    internal static void Show(string message, System.Action onYes)
    {
        Ensure();
        _onYes = onYes;
        if (_body != null) _body.text = message ?? "";
        _root.SetActive(true);
    }

    internal static void Hide()
    {
        if (_root != null) _root.SetActive(false);
        _onYes = null;
    }

    internal static void Tick()
    {
        if (!IsOpen) return;
        // Cancel keys are checked first, so a frame with both a cancel key and a confirm key down
        // closes the dialog without running the callback.
        if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.N)) { Hide(); return; }
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Y)) Yes();
    }

    private static void Yes()
    {
        // The callback is copied before Hide clears it and runs after the dialog is hidden, so a
        // callback that calls Show again keeps its new dialog open.
        var cb = _onYes;
        Hide();
        cb?.Invoke();
    }

    private static void Ensure()
    {
        if (_root != null) return;
        var font = Resources.GetBuiltinResource<Font>("Arial.ttf");

        var canvasGo = new GameObject("CLR_ConfirmCanvas");
        Object.DontDestroyOnLoad(canvasGo);
        var canvas = canvasGo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Draws over screen-overlay canvases with a lower sorting order.
        canvas.sortingOrder = 1100;
        canvasGo.AddComponent<CanvasScaler>();
        canvasGo.AddComponent<GraphicRaycaster>();

        // Full-screen dim + blocks clicks to the window behind
        var dim = new GameObject("CLR_Dim");
        dim.transform.SetParent(canvasGo.transform, false);
        var dimRt = dim.AddComponent<RectTransform>();
        dimRt.anchorMin = Vector2.zero;
        dimRt.anchorMax = Vector2.one;
        dimRt.offsetMin = Vector2.zero;
        dimRt.offsetMax = Vector2.zero;
        var dimImg = dim.AddComponent<Image>();
        dimImg.color = new Color(0f, 0f, 0f, 0.45f);
        // It stretches over the whole canvas and takes raycasts, so clicks outside the panel land
        // here and go no further.
        dimImg.raycastTarget = true;

        var root = new GameObject("CLR_Confirm");
        root.transform.SetParent(canvasGo.transform, false);
        var rt = root.AddComponent<RectTransform>();
        // The black box is one unit larger than the 420 by 180 panel, leaving a thin black rim
        // around it.
        rt.sizeDelta = new Vector2(421f, 181f);
        rt.anchoredPosition = Vector2.zero;
        var border = root.AddComponent<Image>();
        border.color = Color.black;

        var panelGo = new GameObject("CLR_ConfirmPanel");
        panelGo.transform.SetParent(root.transform, false);
        var prt = panelGo.AddComponent<RectTransform>();
        prt.sizeDelta = new Vector2(420f, 180f);
        prt.anchoredPosition = Vector2.zero;
        var pimg = panelGo.AddComponent<Image>();
        pimg.color = new Color(0.05f, 0.05f, 0.07f, 0.96f);
        pimg.raycastTarget = true;

        MakeText(panelGo.transform, new Vector2(0f, 58f), new Vector2(380f, 32f), font, 20, TextAnchor.MiddleCenter)
            .text = "Split remaining loot?";
        // The body area is 380 wide and 70 high and wraps long lines.
        _body = MakeText(panelGo.transform, new Vector2(0f, 10f), new Vector2(380f, 70f), font, 16, TextAnchor.MiddleCenter);
        _body.horizontalOverflow = HorizontalWrapMode.Wrap;

        MakeBtn(panelGo.transform, new Vector2(-80f, -58f), "Yes", font, new Color(0.22f, 0.45f, 0.22f, 1f), Yes);
        MakeBtn(panelGo.transform, new Vector2(80f, -58f), "No", font, new Color(0.40f, 0.22f, 0.22f, 1f), Hide);

        // Assigned only after every child exists, since Ensure's early return treats a non-null
        // root as fully built.
        _root = canvasGo;
        _root.SetActive(false);
    }

    internal static Text MakeText(Transform parent, Vector2 pos, Vector2 size, Font font, int fontSize, TextAnchor align)
    {
        var go = new GameObject("CLR_Text");
        go.transform.SetParent(parent, false);
        var rt = go.AddComponent<RectTransform>();
        rt.sizeDelta = size;
        rt.anchoredPosition = pos;
        var t = go.AddComponent<Text>();
        t.font = font;
        t.fontSize = fontSize;
        t.color = Color.white;
        t.alignment = align;
        // Labels ignore raycasts so clicks pass through to the button underneath.
        t.raycastTarget = false;
        return t;
    }

    internal static Button MakeBtn(Transform parent, Vector2 pos, string label, Font font,
                                   Color color, UnityEngine.Events.UnityAction click)
    {
        var go = new GameObject("CLR_Btn");
        go.transform.SetParent(parent, false);
        var rt = go.AddComponent<RectTransform>();
        rt.sizeDelta = new Vector2(120f, 40f);
        rt.anchoredPosition = pos;
        var img = go.AddComponent<Image>();
        img.color = color;
        var btn = go.AddComponent<Button>();
        btn.targetGraphic = img;
        btn.onClick.AddListener(click);
        MakeText(go.transform, Vector2.zero, new Vector2(120f, 40f), font, 18, TextAnchor.MiddleCenter).text = label;
        return btn;
    }
}
