using Inventory__Items__Pickups.Pickups;
using UnityEngine;
using Color = UnityEngine.Color;

namespace MorePots;

/// <summary>The "All weapons" item in the carousel: the game's XP gem texture tinted with
/// the game's XP colour, or a drawn gem when that texture isn't loaded.</summary>
internal static class XpGem
{
	private static Texture texture;
	private static Color tint = Color.white;
	private static bool logged;

	internal static (Texture texture, Color tint) Get()
	{
		// The result is cached after the first call, drawn gem included, so later calls never
		// search again.
		if (texture != null)
			return (texture, tint);

		try
		{
			Texture2D found = null;
			var candidates = new System.Collections.Generic.List<string>();
			foreach (var tex in Resources.FindObjectsOfTypeAll<Texture2D>())
			{
				if (tex == null)
					continue;
				string name = tex.name;
				// An exact name match wins; other names containing "xp" or "gem" are only
				// collected for the log line.
				if (name.Equals("T_Xp", System.StringComparison.OrdinalIgnoreCase))
					found = tex;
				else if (name.IndexOf("xp", System.StringComparison.OrdinalIgnoreCase) >= 0
				      || name.IndexOf("gem", System.StringComparison.OrdinalIgnoreCase) >= 0)
					candidates.Add($"{name} ({tex.width}x{tex.height})");
			}
			if (found != null)
			{
				texture = found;
				tint = Blue();
			}

			// Logged once per session; a failed search still falls back to the drawn gem below.
			if (!logged)
			{
				logged = true;
				Plugin.Log.LogInfo($"Weapon swap: All icon uses {(found != null ? $"'{found.name}' ({found.width}x{found.height}) tinted {tint}" : "a drawn gem")}. Other xp/gem textures: {string.Join(", ", candidates)}");
			}
		}
		catch (System.Exception e)
		{
			// Any failure in the search leaves texture null, so the drawn gem is used.
			Plugin.Log.LogWarning("Weapon swap: XP gem lookup failed: " + e.Message);
		}

		if (texture == null)
		{
			texture = Draw();
			// The drawn gem already has its colours, so it is not tinted.
			tint = Color.white;
		}
		return (texture, tint);
	}

	// The colour of the game's XP visuals, opaque; a plain blue if none are loaded.
	private static Color Blue()
	{
		foreach (var visuals in Resources.FindObjectsOfTypeAll<XpVisuals>())
		{
			if (visuals != null)
				return new Color(visuals.c_low.r, visuals.c_low.g, visuals.c_low.b);
		}
		return new Color(0.35f, 0.65f, 1f);
	}

	// Fallback when the game's gem texture isn't loaded: a diamond with a lit face, a
	// shaded face, a dark rim and a catchlight.
	private static Texture2D Draw()
	{
		const int size = 64;
		var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
		{
			name = "Mod_XpGem",
		};
		tex.filterMode = FilterMode.Bilinear;
		Object.DontDestroyOnLoad(tex);

		var lit = new Color(0.55f, 0.85f, 1f, 1f);
		var face = new Color(0.25f, 0.6f, 1f, 1f);
		var shade = new Color(0.1f, 0.35f, 0.85f, 1f);
		var rim = new Color(0.05f, 0.15f, 0.45f, 1f);

		// The lit face is upper left (Y is up in texture space), the shaded face lower right.
		const float cx = (size - 1) / 2f, cy = (size - 1) / 2f;
		const float radiusX = size * 0.46f, radiusY = size * 0.46f;
		for (int y = 0; y < size; y++)
		{
			for (int x = 0; x < size; x++)
			{
				float wx = x - cx, wy = y - cy;
				// Narrower in X than in Y.
				float depth = Mathf.Abs(wx) / (radiusX * 0.8f) + Mathf.Abs(wy) / radiusY;
				if (depth > 1f)
				{
					tex.SetPixel(x, y, new Color(0, 0, 0, 0));
					continue;
				}
				var pixel = depth > 0.88f            ? rim
					: (wx < 0 && wy > 0)             ? lit
					: (wx > 0 && wy < 0)             ? shade
					:                                 face;
				// The highlight applies only in the centre of the lit face, where depth is below
				// 0.3.
				if (depth <= 0.88f && depth < 0.3f && wx < 0 && wy > 0)
					pixel = Color.Lerp(pixel, Color.white, 0.5f);
				tex.SetPixel(x, y, pixel);
			}
		}

		// SetPixel changes are only uploaded to the GPU by Apply.
		tex.Apply();
		return tex;
	}
}
