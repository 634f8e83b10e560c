/*
 * Keeps one overlay window, built on the first Show and then reused for every later roll. Show
 * fills the title, starter line, item text and deadline, and enables the three vote buttons.
 * MarkVoted disables them once a vote is sent, and Hide only deactivates the window. Tick
 * recomputes the seconds left from the stored deadline, so the timer changes only when Tick is
 * called again.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Pelsavex.ChestLootRoll;

// The Need/Greed/Pass window for the current roll, built in code like ConfirmDialog. It only shows the roll; the
// server's Tick ends it.
internal static class RollWindow
{
    /// <summary>
    /// The canvas root, null until Ensure first runs; IsOpen also needs it active.
    /// </summary>
    private static GameObject _root;
    private static Text _title, _starter, _body, _timer, _status;
    private static Button[] _buttons;
    /// <summary>
    /// The deadline in Time.time seconds, set by Show from the time left the server reports.
    /// </summary>
    private static float _endsAt;

    internal static bool IsOpen => _root != null && _root.activeSelf;

    /// <summary>
    /// The title is the server's display name, in the rarity colour when the item is magic. A null item (unknown
    /// prefab) still gets the name and the buttons.
    /// </summary>
    internal static void Show(string rollId, string starterName, string display, ItemDrop.ItemData item, float timeLeft)
    {
        Ensure();
        _title.text = display ?? "";
        // The rarity colour is used only when the item reads as magic and its colour string
        // parses; any failure, including a null item, falls back to white.
        _title.color = EpicLootInfo.TryRead(item, out EpicLootInfo.Info magic)
            && ColorUtility.TryParseHtmlString(magic.RarityColor, out Color rarity) ? rarity : Color.white;
        _starter.text = starterName + " started this roll.";
        _body.text = ItemCodec.Tooltip(item);
        _status.text = "Need, Greed or Pass?";
        foreach (Button b in _buttons) b.interactable = true;
        _endsAt = Time.time + timeLeft;
        _root.SetActive(true);
        // Called at once so the timer text is right before the next Tick.
        Tick();
    }

    internal static void MarkVoted()
    {
        if (!IsOpen) return;
        foreach (Button b in _buttons) b.interactable = false;
        _status.text = "Vote sent. Waiting for the others...";
    }

    internal static void Hide()
    {
        if (_root != null) _root.SetActive(false);
    }

    internal static void Tick()
    {
        if (!IsOpen) return;
        // Rounded up and never negative: with 2.1 s left it shows "3s left", and past the deadline
        // "0s left".
        _timer.text = Mathf.Max(0, Mathf.CeilToInt(_endsAt - Time.time)) + "s left";
    }

    private static void Ensure()
    {
        if (_root != null) return;
        var font = Resources.GetBuiltinResource<Font>("Arial.ttf");

        var canvasGo = new GameObject("CLR_RollCanvas");
        // Kept across scene loads, so _root stays a live object and Ensure builds the window only
        // once.
        Object.DontDestroyOnLoad(canvasGo);
        var canvas = canvasGo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 1050;
        canvasGo.AddComponent<CanvasScaler>();
        canvasGo.AddComponent<GraphicRaycaster>();

        var panelGo = new GameObject("CLR_RollPanel");
        panelGo.transform.SetParent(canvasGo.transform, false);
        var prt = panelGo.AddComponent<RectTransform>();
        prt.sizeDelta = new Vector2(440f, 360f);
        prt.anchoredPosition = Vector2.zero;
        var pimg = panelGo.AddComponent<Image>();
        pimg.color = new Color(0.05f, 0.05f, 0.07f, 0.96f);
        // The panel catches clicks, so they do not pass through it to what lies behind.
        pimg.raycastTarget = true;

        Transform p = panelGo.transform;
        _title = ConfirmDialog.MakeText(p, new Vector2(0f, 155f), new Vector2(400f, 30f), font, 20, TextAnchor.MiddleCenter);
        _starter = ConfirmDialog.MakeText(p, new Vector2(0f, 128f), new Vector2(400f, 22f), font, 14, TextAnchor.MiddleCenter);
        _body = ConfirmDialog.MakeText(p, new Vector2(0f, 20f), new Vector2(400f, 190f), font, 14, TextAnchor.UpperLeft);
        _body.horizontalOverflow = HorizontalWrapMode.Wrap;
        _timer = ConfirmDialog.MakeText(p, new Vector2(0f, -95f), new Vector2(400f, 22f), font, 16, TextAnchor.MiddleCenter);
        _status = ConfirmDialog.MakeText(p, new Vector2(0f, -118f), new Vector2(400f, 22f), font, 14, TextAnchor.MiddleCenter);

        _buttons = new[]
        {
            ConfirmDialog.MakeBtn(p, new Vector2(-135f, -152f), "Need", font, new Color(0.22f, 0.45f, 0.22f, 1f), () => RollClient.Vote(RollServer.Need)),
            ConfirmDialog.MakeBtn(p, new Vector2(0f, -152f), "Greed", font, new Color(0.45f, 0.38f, 0.15f, 1f), () => RollClient.Vote(RollServer.Greed)),
            ConfirmDialog.MakeBtn(p, new Vector2(135f, -152f), "Pass", font, new Color(0.40f, 0.22f, 0.22f, 1f), () => RollClient.Vote(RollServer.Pass)),
        };

        _root = canvasGo;
        // Built hidden; only Show makes it visible.
        _root.SetActive(false);
    }
}
