using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RingHUD {
	// VeldeVel — the minimap module. It moves the small map to the bottom-right
	// corner, can round it with a bronze rim, and restyles the biome name and wind marker.
	internal static class MinimapMover {
		// the rim image — a bronze ring, procedural and cached once
		static Sprite _rimSprite;
		// the biome name, redrawn in the ring's digit font while BiomeFont is on;
		// the game's own label is hidden meanwhile
		static DigitText _biome;
		static Graphic _vanillaBiome;
		static PropertyInfo _biomeTextProp;   // reflection: the label's "text", whatever Graphic it is
		static bool _biomeLooked;
		static Image _biomePlate;             // plate behind the biome name
		// the wind indicator: reparented into our root the first time it is seen, sized and
		// placed every frame
		static RectTransform _wind;
		static Image _windImage;
		static bool _windLooked;
		// RoundMinimap state
		static bool _rounded;
		static CircleClip _clip;
		static Image _rootImage;
		static Sprite _origSprite;
		static Image.Type _origType;
		static bool _origAspect;
		static GameObject _rimGo;
		static bool _dumped;
		// the configured Minimap field, resolved once per name
		static string _name;
		static FieldInfo _field;
		// the small map's original placement
		static bool _saved;
		static Vector2 _aMin;
		static Vector2 _aMax;
		static Vector2 _pivot;
		static Vector2 _pos;
		static Vector3 _scale;

		// the bronze rim, once — feathered edges and radial bands; when the style is aged,
		// verdigris patches and dark cracks as well (sprite is 256x256, pivot in the centre,
		// pixelsPerUnit 100)
		internal static Sprite RimSprite() {
			if (_rimSprite != null) return _rimSprite;
			Color metal = RingHUDPlugin.MapRimColor.Value;
			bool aged = StylePreset.Get(RingHUDPlugin.Style.Value).Aged;
			Color patina = RingDecor.Verdigris;
			Texture2D t = new Texture2D(256, 256, TextureFormat.RGBA32, false) {
				wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
			Color32[] px = new Color32[256 * 256];
			// ring band just inside the texture edge; feather both edges over ~1 unit
			float centre = 127.5f, outer = 126.5f, width = 2.944f, inner = outer - width;
			for (int y = 0; y < 256; y++) for (int x = 0; x < 256; x++) {
				float d = Mathf.Sqrt((x - centre) * (x - centre) + (y - centre) * (y - centre));
				float a = Mathf.Clamp01(outer + 0.5f - d) * Mathf.Clamp01(d - inner + 0.5f);
				if (a <= 0f) { px[y * 256 + x] = new Color32(0, 0, 0, 0); continue; }
				// radial bands: dark inner line, bright body with a polished highlight, dark outer line
				float t0 = Mathf.Clamp01((d - inner) / width); // 0 inner .. 1 outer
				float band = 1.0f - Mathf.Abs(t0 - 0.5f) * 2.0f;        // 0 at lines, 1 at middle
				float light = Mathf.Lerp(0.45f, aged ? 1.12f : 1.6f, band * band);
				Color c = light <= 1f
					? new Color(metal.r * light, metal.g * light, metal.b * light)
					: Color.Lerp(metal, Color.white, (light - 1f) * 0.6f);
				if (aged) {
					float ang2 = (Mathf.Atan2(y - centre, x - centre) + Mathf.PI) / (2f * Mathf.PI) * 180f;
					int rbin = Mathf.FloorToInt(ang2);
					float rf = ang2 - rbin - 0.5f;
					// verdigris patches in the metal
					float speck = RingDecor.Hash(rbin, 40f);
					if (speck < 0.36f) {
						float rr = 0.3f + RingDecor.Hash(rbin, 40.74f) * 0.4f;
						float ff = rf * rf / 0.16f + (t0 - rr) * (t0 - rr) / 0.12f;
						if (ff < 1f) c = Color.Lerp(c, patina, (0.3f + RingDecor.Hash(rbin, 42.59f) * 0.35f) * (1f - ff));
					}
					if (RingDecor.Hash(rbin, 42.96f) < 0.22f) {
						float rc2 = 0.25f + RingDecor.Hash(rbin, 43.33f) * 0.5f;
						float rf2 = (RingDecor.Hash(rbin, 43.7f) - 0.5f) * 0.6f;
						float ff = (rf - rf2) * (rf - rf2) / 0.02f + (t0 - rc2) * (t0 - rc2) / 0.05f;
						if (ff < 1f) c = Color.Lerp(c, new Color(0.07f, 0.04f, 0.015f), 0.5f * (1f - ff));   // crack
					}
				}
				c.a = a; px[y * 256 + x] = c;
			}
			t.SetPixels32(px); t.Apply();
			_rimSprite = Sprite.Create(t, new Rect(0, 0, 256, 256), new Vector2(0.5f, 0.5f), 100f);
			return _rimSprite;
		}

		static void UpdateBiome(RectTransform root) {
			bool digits = RingHUDPlugin.BiomeFont.Value;
			if (_vanillaBiome == null && !_biomeLooked) {
				_biomeLooked = true;
				Transform sb = root.Find("small_biome");
				_vanillaBiome = sb != null ? sb.GetComponent<Graphic>() : null;
				if (_vanillaBiome != null)
					_biomeTextProp = AccessTools.Property(_vanillaBiome.GetType(), "text");
				else RingHUDPlugin.Log.LogWarning("Minimap: no small_biome label found; the biome name keeps the game's font.");
			}
			if (_vanillaBiome == null) return;
			if (!digits) {
				Tx.Enabled(_vanillaBiome, true);       // vanilla style puts it back
				if (_biome != null) Tx.Enabled(_biome, false);
				if (_biomePlate != null) Tx.Enabled(_biomePlate, false);
				return;
			}
			if (_biome == null) {
				_biome = DigitText.Create("VikingBiome", root);
				RectTransform brt = _biome.rectTransform;
				brt.anchorMax = brt.anchorMin = new Vector2(0.5f, 1f);
				brt.pivot = new Vector2(0.5f, 0.5f);
				Tx.Isolate(_biome);
			}
			// the game's label hides; ours shows only when the label has text and the map
			// is active
			Tx.Enabled(_vanillaBiome, false);
			string biomeText = (_biomeTextProp?.GetValue(_vanillaBiome, null) as string ?? "").Trim();
			bool biomeVisible = biomeText.Length > 0 && root.gameObject.activeInHierarchy;
			Tx.Enabled(_biome, biomeVisible);
			if (_biomePlate != null && !biomeVisible) Tx.Enabled(_biomePlate, false);
			if (!biomeVisible) return;
			float bh = RingHUDPlugin.BiomeSize.Value;
			_biome.SetText(biomeText, bh, RingHUDPlugin.Font.Value);
			_biome.Shadow = 1.5f;
			if (RingHUDPlugin.BiomeAtBottom.Value && _rimGo != null) {
				// on the rim's bottom band, on a plate, drawn over the rim
				RectTransform rim = (RectTransform)_rimGo.transform;
				if (_biome.transform.parent != rim) {
					_biome.transform.SetParent(rim, false);
					RectTransform brt = _biome.rectTransform;
					brt.pivot = new Vector2(0.5f, 0.5f);
					brt.anchorMax = brt.anchorMin = new Vector2(0.5f, 0.5f);
				}
				if (_biomePlate == null) {
					GameObject pg = new GameObject("BiomePlate", typeof(RectTransform));
					pg.transform.SetParent(rim, false);
					_biomePlate = pg.AddComponent<Image>();
					_biomePlate.raycastTarget = false;
					RectTransform prt = _biomePlate.rectTransform;
					prt.pivot = new Vector2(0.5f, 0.5f);
					prt.anchorMax = prt.anchorMin = new Vector2(0.5f, 0.5f);
				}
				Sprite plate = Skin.Load("map_plate", new Vector4(20, 10, 20, 10));
				if (_biomePlate.sprite != plate) {
					_biomePlate.sprite = plate; _biomePlate.type = Image.Type.Sliced;
					_biomePlate.pixelsPerUnitMultiplier = 2f;
				}
				Tx.Enabled(_biomePlate, plate != null);
				float rimH = rim.rect.height;
				// the centreline of the rim's bottom band
				float centre = -(rimH * 0.5f * 0.9941406f - rimH * 0.5f * 0.04040404f * 0.5f);
				Tx.Anchored(_biomePlate.rectTransform, new Vector2(0, centre));
				Tx.Size(_biomePlate.rectTransform, new Vector2(_biome.TextWidth + 22f, bh + 8f));
				Tx.Anchored(_biome.rectTransform, new Vector2(0, centre));
				Tx.Last(_biomePlate.transform);
				Tx.Last(_biome.transform);
			} else {
				// above the map, without a plate
				if (_biomePlate != null) Tx.Enabled(_biomePlate, false);
				if (_biome.transform.parent != root) {
					_biome.transform.SetParent(root, false);
					RectTransform brt = _biome.rectTransform;
					brt.anchorMax = brt.anchorMin = new Vector2(0.5f, 1f);
				}
				Tx.Last(_biome.transform);
				Tx.Anchored(_biome.rectTransform, new Vector2(0,
					RingHUDPlugin.BiomeRaise.Value + bh * 0.5f));
			}
			Color want = RingHUDPlugin.NumberColor.Value;
			if (_biome.color != want) _biome.color = want;
		}

		static void UpdateWind(RectTransform root) {
			if (!RingHUDPlugin.WindMarker.Value) return;
			if (_wind == null) {
				if (_windLooked) return;
				_windLooked = true;
				Transform found = root.Find("map/wind_marker");
				if (found == null)
					foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
						if (t.name == "wind_marker") { found = t; break; }
				_wind = found as RectTransform;
				if (_wind == null) {
					RingHUDPlugin.Log.LogWarning("Minimap: wind_marker not found; it stays where the game put it.");
					return;
				}
				_wind.SetParent(root, false);
				_wind.anchorMin = _wind.anchorMax = new Vector2(0.5f, 1f);
				_wind.pivot = new Vector2(0.5f, 0.5f);
				_windImage = _wind.GetComponent<Image>();
				if (_windImage != null) {
					Skin.Bind(_windImage, "wind_arrow", FoodLayout.SharedCircle);
					_windImage.type = Image.Type.Simple;
					_windImage.preserveAspect = true;
					_windImage.color = Color.white;
				}
			}
			if (RingHUDPlugin.WindOnRim.Value && _rimGo != null) {
				// on the rim's top band, a little larger
				RectTransform rim = (RectTransform)_rimGo.transform;
				if (_wind.parent != rim) {
					_wind.SetParent(rim, false);
					_wind.anchorMin = _wind.anchorMax = _wind.pivot = new Vector2(0.5f, 0.5f);
				}
				Sprite weh = Skin.Load("wind_arrow_white")
					?? Skin.Load("wind_arrow");
				if (_windImage != null && weh != null && _windImage.sprite != weh) _windImage.sprite = weh;
				float rimH = rim.rect.height;
				float centre = rimH * 0.5f * 0.9941406f - rimH * 0.5f * 0.04040404f * 0.5f;
				float ws = RingHUDPlugin.WindSize.Value * 1.275f;
				Tx.Size(_wind, new Vector2(ws, ws));
				Tx.Anchored(_wind, new Vector2(0, centre));
				Tx.Last(_wind);
				return;
			} else {
				if (_wind.parent != root) {
					_wind.SetParent(root, false);
					_wind.anchorMin = _wind.anchorMax = new Vector2(0.5f, 1f);
				}
				float ws = RingHUDPlugin.WindSize.Value;
				float y = RingHUDPlugin.BiomeAtBottom.Value && _rimGo != null
					? RingHUDPlugin.BiomeRaise.Value + RingHUDPlugin.BiomeSize.Value * 0.5f
					: RingHUDPlugin.BiomeRaise.Value + RingHUDPlugin.BiomeSize.Value
					  + RingHUDPlugin.WindRaise.Value + ws * 0.5f;
				Tx.Size(_wind, new Vector2(ws, ws));
				Tx.Anchored(_wind, new Vector2(0, y));
			}
			Tx.Last(_wind);
		}


		// While disabled, the round-map additions hide — the clip, and the rim with
		// everything parented to it — and the backdrop gets the game's sprite back.
		// They come back as they were (the sprite cache makes the rim free).
		public static void SetDisabled(bool d) {
			if (!d && _windImage != null) Tx.Enabled(_windImage, true);
			if (!_rounded) return;
			if (_clip != null) Tx.Enabled(_clip, !d);
			if (_rootImage != null) {
				Sprite s = d ? _origSprite : (Skin.Load("map_backdrop") ?? FoodLayout.SharedCircle());
				if (_rootImage.sprite != s) {
					_rootImage.sprite = s;
					_rootImage.type = d ? _origType : Image.Type.Simple;
					_rootImage.preserveAspect = d ? _origAspect : true;
				}
			}
			if (_rimGo != null) Tx.Active(_rimGo, !d);
		}

		static void RoundMap(RectTransform root) {
			if (_rounded) return;
			// round backdrop, circle-clipped map, bronze rim and rivets
			Image backdrop = root.GetComponent<Image>();
			if (backdrop != null) {
				_rootImage = backdrop;
				_origSprite = backdrop.sprite; _origType = backdrop.type;
				_origAspect = backdrop.preserveAspect;
				Skin.Bind(backdrop, "map_backdrop", FoodLayout.SharedCircle);
				backdrop.type = Image.Type.Simple;
				backdrop.preserveAspect = true;
			}
			Transform rt = root.Find("map");
			RawImage raw = rt != null ? rt.GetComponent<RawImage>() : null;
			if (raw == null) raw = root.GetComponentInChildren<RawImage>(true);
			if (raw != null) _clip = raw.GetComponent<CircleClip>() ?? raw.gameObject.AddComponent<CircleClip>();
			else RingHUDPlugin.Log.LogWarning("Minimap: no RawImage found under the small map root; the map stays square.");
			// the bronze rim — a sibling of the map root, centred, following the map's rect.
			// It is kept out of the clipped map so it stays whole.
			GameObject rimGo = new GameObject("BronzeRim", typeof(RectTransform));
			_rimGo = rimGo;
			rimGo.transform.SetParent(root.parent, false);
			RectTransform rrt = (RectTransform)rimGo.transform;
			rrt.pivot = new Vector2(0.5f, 0.5f);
			rrt.anchorMax = rrt.anchorMin = new Vector2(0.5f, 0.5f);
			rimGo.AddComponent<RimFollower>().Target =
				raw != null ? raw.rectTransform : (RectTransform)root;
			Image rim = rimGo.AddComponent<Image>();
			Skin.Bind(rim, "map_rim", RimSprite);
			rim.color = Color.white;
			rim.raycastTarget = false;
			rim.preserveAspect = true;
			// the rivets, stretched over the rim
			GameObject riv = new GameObject("Rivets", typeof(RectTransform));
			riv.transform.SetParent(rimGo.transform, false);
			RectTransform rrt2 = (RectTransform)riv.transform;
			rrt2.anchorMin = Vector2.zero; rrt2.anchorMax = Vector2.one;
			rrt2.offsetMin = rrt2.offsetMax = Vector2.zero;
			MapRivets rivets = riv.AddComponent<MapRivets>();
			riv.AddComponent<MapStuds>().Fallback = rivets;
			_rounded = true;
		}

		// LogHudTree: list the MINIMAP SUBTREE (the small map root and its parent), not
		// every child of the hud
		static void DumpOnce(RectTransform root) {
			if (_dumped) return;
			_dumped = true;
			try {
				RingHUDPlugin.Log.LogInfo("VeldeVel maptree === minimap small root and its parent ===");
				Dump(root.parent != null ? root.parent : root, 0, root);
			} catch (Exception e) {
				RingHUDPlugin.Log.LogWarning("VeldeVel maptree failed: " + e.Message);
			}
		}

		static void Dump(Transform t, int depth, Transform mark) {
			var sb = new System.Text.StringBuilder("VeldeVel maptree ");
			sb.Append(' ', depth * 2);
			sb.Append(t == mark ? "> " : "  ").Append(t.name);
			var comps = t.GetComponents<Component>();
			sb.Append("  [");
			for (int i = 0; i < comps.Length; i++) {
				if (i > 0) sb.Append(", ");
				sb.Append(comps[i] == null ? "missing" : comps[i].GetType().Name);
			}
			sb.Append(']');
			Graphic g = t.GetComponent<Graphic>();
			if (g != null) {
				Material m = g.material;
				sb.Append(" shader=").Append(m != null && m.shader != null ? m.shader.name : "none");
				MaskableGraphic mg = g as MaskableGraphic;
				if (mg != null) sb.Append(" maskable=").Append(mg.maskable);
			}
			RectTransform rt = t as RectTransform;
			if (rt != null) sb.Append(" size=").Append(rt.rect.size.ToString("0"));
			sb.Append(t.gameObject.activeSelf ? "" : " INACTIVE");
			RingHUDPlugin.Log.LogInfo(sb.ToString());
			if (depth > 3) return;
			for (int i = 0; i < t.childCount; i++) Dump(t.GetChild(i), depth + 1, mark);
		}

		// Places and dresses the small map every frame.
		public static void Apply() {
			Minimap mm = Minimap.instance;
			if (mm == null) return;

			// resolve the configured field once per distinct name (reflection off the hot path)
			string name = RingHUDPlugin.MinimapField.Value;
			if (name != _name) {
				_name = name;
				_field = AccessTools.Field(typeof(Minimap), name);
				if (_field == null) RingHUDPlugin.Log.LogWarning("Minimap field not found: " + name);
			}
			if (_field == null) return;
			object target = _field.GetValue(mm);
			Component c = target as Component;
			Transform tr = c != null ? c.transform : (target as GameObject)?.transform;
			RectTransform rt = tr as RectTransform;
			if (rt == null) return;

			if (RingHUDPlugin.LogHudTree.Value) DumpOnce(rt);

			if (RingHUDPlugin.RoundMinimap.Value) RoundMap(rt);
			SetDisabled(Bisect.MapExtrasOff);
			if (!Bisect.MapExtrasOff) { UpdateBiome(rt); UpdateWind(rt); }
			else {
				if (_vanillaBiome != null) Tx.Enabled(_vanillaBiome, true);
				if (_biome != null) Tx.Enabled(_biome, false);
				if (_windImage != null) Tx.Enabled(_windImage, false);
			}

			if (!_saved) { _aMin = rt.anchorMin; _aMax = rt.anchorMax; _pivot = rt.pivot; _pos = rt.anchoredPosition; _scale = rt.localScale; _saved = true; }

			if (RingHUDPlugin.MoveMinimap.Value && !Bisect.MinimapHome) {
				// bottom-right corner, scaled
				Vector2 br = new Vector2(1f, 0f);
				if (rt.anchorMin != br || rt.anchorMax != br || rt.pivot != br) {
					Vector2 size = rt.rect.size;
					Tx.Anchors(rt, br, br, br);
					Tx.Size(rt, size);
				}
				Tx.Anchored(rt, new Vector2(-RingHUDPlugin.Edge(RingHUDPlugin.MinimapMargin), RingHUDPlugin.BottomMargin.Value));
				float s = Mathf.Clamp(RingHUDPlugin.MapScale.Value, 0.3f, 2.0f);
				Tx.Scale(rt, new Vector3(s, s, 1f));
			} else if (rt.anchorMin != _aMin || rt.anchoredPosition != _pos) {
				Vector2 size = rt.rect.size;   // keep the size while the anchors change back
				rt.anchorMin = _aMin; rt.anchorMax = _aMax; rt.pivot = _pivot;
				rt.sizeDelta = size;
				rt.anchoredPosition = _pos;
				rt.localScale = _scale;
			}
		}
	}
}
