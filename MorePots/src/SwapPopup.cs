using System.Collections.Generic;
using Assets.Scripts.Inventory__Items__Pickups.Weapons;
using UnityEngine;
using UnityEngine.UI;
using Math = System.Math;

namespace MorePots;

/// <summary>The weapon swap carousel: the equipped weapons side by side, the unselected ones
/// faded and smaller, a turn sliding them across.</summary>
internal static class SwapPopup
{
	private class Slot
	{
		internal RectTransform rect;
		internal CanvasGroup   group;
		internal Text          text;
		internal readonly List<RawImage> icons = new();
	}

	private static GameObject  root;
	private static RectTransform panel;
	private static CanvasGroup   group;
	private static Slot left, center, right;
	private static Text label;

	private static float shownAt = -100f;
	private static float turnAt  = -100f;
	private static int   turnDir;

	private const float Duration  = 1.8f;
	private const float FadeFrom  = 1.3f;
	private const float Slide     = 40f;
	private const float TurnSeconds = 0.28f;
	private const float Big       = 72f;
	private const float Small     = 46f;
	private const float Gap       = 14f;
	private const float SideAlpha = 0.55f;

	// --- layout
	//
	// No layout group: a turn tweens position and scale, a layout group would snap and
	// fight the tween.

	internal static void Show(List<WeaponBase> choices, int selected, int dir)
	{
		if (root == null)
			Create();

		// Open only while active and inside Duration; Animate deactivates it once Duration passes,
		// so a stale active flag cannot mark it open.
		bool alreadyOpen = root.activeSelf && Time.unscaledTime - shownAt < Duration;

		int n = choices.Count;
		// Neighbours come from WeaponSwap.Step, so a selected index of -1 (the "all weapons" item)
		// still yields a left and right entry.
		int leftIndex  = WeaponSwap.Step(selected, -1, n);
		int rightIndex = WeaponSwap.Step(selected, +1, n);

		Fill(left,   choices, leftIndex,  Small, isCenter: false);
		Fill(center, choices, selected,   Big,   isCenter: true);
		Fill(right,  choices, rightIndex, Small, isCenter: false);

		leftPos   = new Vector2(23f, 36f);
		centerPos = new Vector2(96f, 36f);
		rightPos  = new Vector2(169f, 36f);
		// A negative selection means the "all weapons" item, which has no weaponData to name.
		label.text = selected >= 0 ? choices[selected].weaponData?.eWeapon.ToString() : "All Equipped";

		float now = Time.unscaledTime;
		// When a turn arrives while the popup is still showing, the fade clock is rewound to at
		// most 0.35 s ago, so the panel stays slid in and the full fade delay restarts; a fresh
		// popup starts at zero and slides up.
		shownAt = alreadyOpen ? now - Math.Min(0.35f, now - shownAt) : now;
		turnAt  = now;
		// Only the sign is kept: -1, 0 or +1 picks which side slides and grows, and 0 means a
		// pulse with no turn.
		turnDir = Math.Sign(dir);

		root.SetActive(true);
		Animate();
	}

	private static void Fill(Slot slot, List<WeaponBase> choices, int index, float size, bool isCenter)
	{
		slot.rect.sizeDelta = new Vector2(size, size);
		foreach (var image in slot.icons)
			image.gameObject.SetActive(false);
		slot.text.gameObject.SetActive(false);

		// Any index outside the list, including -1, falls through to the "all weapons" gem.
		if (index >= 0 && index < choices.Count)
		{
			Place(slot.icons[0], choices[index].weaponData?.icon, 0, 0, size, Color.white);
			return;
		}

		// "All weapons" item: the XP gem icon with the caption written over it.
		var (icon, tint) = XpGem.Get();
		Place(slot.icons[0], icon, 0, 0, size, tint);
		slot.text.text = "ALL\nWEAPONS";
		slot.text.fontStyle = FontStyle.Bold;
		slot.text.color = Color.white;
		slot.text.resizeTextForBestFit = true;
		slot.text.resizeTextMinSize = 6;
		// Caption size tracks the slot: a 72 px centre slot gives 14, a 46 px side slot gives 9,
		// never below 8.
		slot.text.resizeTextMaxSize = Math.Max(8, (int)(size * 0.2f));
		// Moved last so the caption draws over the gem icon.
		slot.text.transform.SetAsLastSibling();
		slot.text.gameObject.SetActive(true);
	}

	private static void Place(RawImage img, Texture texture, float x, float y, float size, Color color)
	{
		img.texture = texture;
		img.color = color;
		var r = img.gameObject.GetComponent<RectTransform>();
		r.anchoredPosition = new Vector2(x, y);
		r.sizeDelta = new Vector2(size, size);
		img.gameObject.SetActive(true);
	}

	internal static void Hide()
	{
		if (root != null)
			root.SetActive(false);
	}

	// Timings are unscaled.
	internal static void Animate()
	{
		if (root == null || !root.activeSelf)
			return;

		float t = Time.unscaledTime - shownAt;
		if (t >= Duration)
		{
			root.SetActive(false);
			return;
		}

		// Ease out: the panel slides up into place.
		float slideIn = Math.Min(1f, t / 0.35f);
		// Quadratic ease out over the first 0.35 s; the panel rises by Slide from a base height of
		// 150.
		float eased = 1f - (1f - slideIn) * (1f - slideIn);
		panel.anchoredPosition = new Vector2(Slide, 150f + Slide * eased);
		// Fades in over 0.12 s, holds, then fades over 0.5 s from FadeFrom, reaching zero at 1.8
		// s, which matches Duration.
		group.alpha = t < FadeFrom ? Math.Min(1f, t / 0.12f) : 1f - (t - FadeFrom) / 0.5f;

		AnimateTurn();
	}

	// --- turning

	private static Vector2 leftPos, centerPos, rightPos, labelPos;

	// The carousel shows the previous weapon, the current one and the next. A turn slides
	// them in from the side it came from, the centre weapon growing into its place.
	private static void AnimateTurn()
	{
		float t = Mathf.Clamp01((Time.unscaledTime - turnAt) / TurnSeconds);
		// Ease out cubic for the slide, ease out with a slight overshoot for the growth.
		float u = 1f - Mathf.Pow(1f - t, 3f);
		const float overshoot = 1.70158f;
		// Ease-out-back: w overshoots 1 partway through the turn and ends at exactly 1 when t
		// reaches 1, so the centre scale settles at 1.
		float w = 1f + (overshoot + 1f) * Mathf.Pow(t - 1f, 3f) + overshoot * Mathf.Pow(t - 1f, 2f);

		// Everything slides in the direction of the turn.
		const float Travel = 60f;
		// The offset starts at Travel px on the side of the turn and goes to zero, so everything
		// lands on its fixed position.
		Vector2 flow = new Vector2(turnDir * Travel * (1f - u), 0f);
		left.rect.anchoredPosition   = leftPos   + flow;
		center.rect.anchoredPosition = centerPos + flow;
		right.rect.anchoredPosition  = rightPos  + flow;
		label.rectTransform.anchoredPosition = labelPos + flow;

		// The centre weapon grows from 0.6 into place; without a turn it pulses once.
		float s = turnDir == 0 ? 1f + 0.12f * Mathf.Sin(Mathf.PI * t) : Mathf.LerpUnclamped(0.6f, 1f, w);
		center.rect.localScale = new Vector3(s, s, 1);
		center.group.alpha = Mathf.Lerp(SideAlpha, 1f, u);

		// The old centre weapon shrinks from centre size into its side slot, the weapon on
		// the other side grows and fades in.
		Slot passing   = turnDir > 0 ? right : (turnDir < 0 ? left : null);
		Slot incoming = turnDir > 0 ? left  : (turnDir < 0 ? right : null);
		// With no turn both sides fall to plain scale 1 and SideAlpha.
		foreach (var slot in new[] { left, right })
		{
			float scale = 1f;
			float alpha = SideAlpha;
			if (slot == incoming)
			{
				// Starts at Big/Small (about 1.57) so the slot first looks the size of the old
				// centre icon, then shrinks to side size.
				scale = Mathf.Lerp(Big / Small, 1f, u);
				alpha = Mathf.Lerp(1f, SideAlpha, u);
			}
			else if (slot == passing)
			{
				scale = Mathf.Lerp(0.5f, 1f, u);
				// Fades in from nothing to the normal side alpha.
				alpha = SideAlpha * u;
			}
			slot.rect.localScale = new Vector3(scale, scale, 1);
			slot.group.alpha = alpha;
		}
	}

	// --- construction

	private static void Create()
	{
		root = new GameObject("Mod_WeaponSwapPopup");
		// Kept across scene loads so Show never rebuilds the popup mid-game; the root stays
		// inactive until Show.
		Object.DontDestroyOnLoad(root);
		var canvas = root.AddComponent<Canvas>();
		canvas.renderMode = RenderMode.ScreenSpaceOverlay;
		canvas.sortingOrder = 60;
		var scaler = root.AddComponent<CanvasScaler>();
		// Sizes are in 1920x1080 reference units and scale with the screen.
		scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
		scaler.referenceResolution = new Vector2(1920, 1080);

		var panelGo = new GameObject("Panel");
		panelGo.transform.SetParent(root.transform, false);
		panel = panelGo.AddComponent<RectTransform>();
		// Bottom left.
		panel.anchorMin = panel.anchorMax = new Vector2(0, 0);
		panel.pivot = new Vector2(0, 0);
		panel.sizeDelta = new Vector2(192f, 102f);
		group = panelGo.AddComponent<CanvasGroup>();
		// The popup must never take clicks from the game UI beneath it.
		group.blocksRaycasts = false;
		group.interactable = false;

		left   = NewSlot("Left");
		center = NewSlot("Center");
		right  = NewSlot("Right");

		label = NewText("Name", panel, 20, TextAnchor.UpperLeft);
		var labelRect = label.gameObject.GetComponent<RectTransform>();
		// The weapon name hangs just below the panel's bottom edge.
		labelRect.anchorMin = labelRect.anchorMax = new Vector2(0, 0);
		labelRect.pivot = new Vector2(0, 1);
		// labelPos is stored so the turn animation can offset the label from its rest position.
		labelRect.anchoredPosition = labelPos = new Vector2(60, -4);
		labelRect.sizeDelta = new Vector2(300f, 28f);

		root.SetActive(false);
	}

	private static Slot NewSlot(string name)
	{
		var go = new GameObject(name);
		go.transform.SetParent(panel, false);
		var slot = new Slot
		{
			rect  = go.AddComponent<RectTransform>(),
			group = go.AddComponent<CanvasGroup>(),
		};
		slot.rect.anchorMin = slot.rect.anchorMax = new Vector2(0, 0);
		slot.rect.pivot = new Vector2(0.5f, 0.5f);

		// Four icon images per slot are made, though Fill places only the first.
		for (int i = 0; i < 4; i++)
		{
			var iconGo = new GameObject("Icon" + i);
			iconGo.transform.SetParent(go.transform, false);
			var img = iconGo.AddComponent<RawImage>();
			img.raycastTarget = false;
			var r = iconGo.GetComponent<RectTransform>();
			r.anchorMin = r.anchorMax = new Vector2(0, 0);
			r.pivot = new Vector2(0, 0);
			slot.icons.Add(img);
		}

		slot.text = NewText("Text", go.transform, 16, TextAnchor.MiddleCenter);
		var textRect = slot.text.gameObject.GetComponent<RectTransform>();
		textRect.anchorMin = Vector2.zero;
		textRect.anchorMax = Vector2.one;
		textRect.offsetMin = textRect.offsetMax = Vector2.zero;
		return slot;
	}

	private static Text NewText(string name, Transform parent, int size, TextAnchor anchor)
	{
		var go = new GameObject(name);
		go.transform.SetParent(parent, false);
		var text = go.AddComponent<Text>();
		// Unity's built-in LegacyRuntime font, with Arial as the fallback.
		try { text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); } catch { }
		if (text.font == null)
			try { text.font = Resources.GetBuiltinResource<Font>("Arial.ttf"); } catch { }
		text.fontSize = size;
		text.alignment = anchor;
		text.color = Color.white;
		text.raycastTarget = false;
		// A dark outline so the text reads over any background.
		var outline = go.AddComponent<Outline>();
		outline.effectColor = new Color(0, 0, 0, 0.8f);
		return text;
	}
}
