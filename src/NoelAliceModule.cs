using Celeste;
using Celeste.Mod;
using Celeste.Mod.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Mono.Cecil.Cil;
using Monocle;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace NoelAlice
{
    public class NoelAliceModule : EverestModule
    {
        private const string Skin = "Beltafen_Noel_Friends_Alice";

        // Calm white for the crying Badeline, used only when this pack is worn.
        private const string CalmWhite = "characters/badelineBoss/Beltafen/NoelAlice/calm_white";

        private const float BloomOnAlice = 0.1f;

        private const float HaloCut = 0.9f;
        private const float HaloRadius = 0.7f;

        private static readonly string[] Dim = { "characters/badeline/Beltafen/NoelAlice/", "characters/badelineBoss/Beltafen/NoelAlice/" };

        private static MTexture gradient;
        private static EverestModule smh;

        public override void Load()
        {
            On.Celeste.NPC06_Badeline_Crying.ctor += CryingCtor;
            IL.Celeste.BloomRenderer.Apply += BloomApply;
        }

        public override void Unload()
        {
            On.Celeste.NPC06_Badeline_Crying.ctor -= CryingCtor;
            IL.Celeste.BloomRenderer.Apply -= BloomApply;
        }

        // Swap the crying Badeline to the calm white only when this pack is worn.
        private static void CryingCtor(On.Celeste.NPC06_Badeline_Crying.orig_ctor orig, NPC06_Badeline_Crying self, EntityData data, Vector2 offset)
        {
            // The original constructor runs first so the white image exists before it is
            // retextured.
            orig(self, data, offset);
            if (Worn() && GFX.Game.Has(CalmWhite) && CryingWhite?.GetValue(self) is Image white)
                white.Texture = GFX.Game[CalmWhite];
        }

        /// <summary>
        /// A null field skips the swap through the ?. check.
        /// </summary>
        private static readonly FieldInfo CryingWhite = typeof(NPC06_Badeline_Crying).GetField("white", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        // Draws only into the bloom mask's alpha, taking away coverage where the source is opaque.
        private static readonly BlendState ClearMask = new BlendState()
        {
            ColorWriteChannels = ColorWriteChannels.Alpha,
            AlphaBlendFunction = BlendFunction.Add,
            AlphaSourceBlend = Blend.Zero,
            AlphaDestinationBlend = Blend.InverseSourceAlpha,
            ColorBlendFunction = BlendFunction.Add,
            ColorSourceBlend = Blend.Zero,
            ColorDestinationBlend = Blend.One,
        };

        // Hooks the bloom pass just before the blurred screen is turned into the mask.
        private static void BloomApply(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            // If the load is not found, bloom is left unchanged and nothing is injected.
            if (!cursor.TryGotoNext(
                instr => instr.MatchLdsfld<BloomRenderer>("BlurredScreenToMask"))) return;

            // Step back two instructions from the mask load so the hook runs ahead of them;
            // changing this offset moves the call relative to the mask draw.
            cursor.Index -= 2;
            // Argument 0 of this instance method is the renderer, so the scene is argument 2.
            cursor.Emit(OpCodes.Ldarg_2); // scene
            cursor.EmitDelegate<Action<Scene>>(KeepBloomOffAlice);
        }

        private static void KeepBloomOffAlice(Scene scene)
        {
            if (!(scene is Level level) || !Worn()) return;

            bool clearing = false;
            foreach (Entity entity in level.Entities)
            {
                if (!entity.Visible) continue;
                foreach (Component component in entity.Components)
                {
                    if (!(component is Sprite sprite) || !sprite.Visible) continue;
                    string path = sprite.Texture?.AtlasPath;
                    if (path == null || !Dim.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase))) continue;
                    // The batch begins only once a matching sprite is found, and ends only if it
                    // began.
                    if (!clearing)
                    {
                        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, ClearMask, SamplerState.PointClamp,
                            DepthStencilState.None, RasterizerState.CullNone, null, level.Camera.Matrix);
                        clearing = true;
                    }

                    // The halo is drawn first.
                    if (Gradient() is MTexture g)
                    {
                        // For a 32x32 texture with origin (16,32) at scale 1, the center is
                        // (0,-16) from the render position.
                        Vector2 center = sprite.RenderPosition +
                            new Vector2((sprite.Texture.Width / 2f - sprite.Origin.X) * sprite.Scale.X,
                                        (sprite.Texture.Height / 2f - sprite.Origin.Y) * sprite.Scale.Y);
                        // A 32-pixel side gives a radius of 22.4; Abs keeps the size positive when
                        // the scale is negative.
                        float radius = Math.Max(sprite.Texture.Width, sprite.Texture.Height) * HaloRadius * Math.Abs(sprite.Scale.Y);
                        g.DrawCentered(center, Color.White * HaloCut, (radius * 2f) / g.Width);
                    }

                    // Draw the sprite itself into the mask (instead of hiding it), then restore its color.
                    Color restore = sprite.Color;
                    // Render reads sprite.Color, so it is swapped only for this draw and restored
                    // for the normal pass. White scaled by 0.9 has alpha 0.9, so under ClearMask an
                    // opaque pixel keeps 1 - 0.9 = 0.1 of the mask's alpha.
                    sprite.Color = Color.White * HaloCut;
                    sprite.Render();
                    sprite.Color = restore;
                }
            }
            if (clearing) Draw.SpriteBatch.End();
        }

        private static MTexture Gradient()
        {
            // A missing texture caches nothing, so the lookup repeats on later calls.
            if (gradient == null)
                gradient = GFX.Game.Has("util/bloomgradient") ? GFX.Game["util/bloomgradient"] : null;
            return gradient;
        }

        // In a level or its loader the session's skin comes first, else the settings'.
        // The skin helper is reached through the loaded modules, so there is no hard dependency.
        private static bool Worn()
        {
            // Only a found module is cached; a missing one is looked up again on each call.
            if (smh == null)
                smh = Everest.Modules.FirstOrDefault(m => m.Metadata?.Name == "SkinModHelperPlus");
            if (smh == null) return false;

            Scene scene = Engine.Scene;
            string skin = (scene is Level || scene is LevelLoader) ? SelectedSkin(smh._Session) : null;
            if (skin == null) skin = SelectedSkin(smh._Settings);
            // A prefix match, so any skin name starting with this one counts.
            return skin != null && skin.StartsWith(Skin, StringComparison.Ordinal);
        }

        private static string SelectedSkin(object o)
        {
            if (o == null) return null;
            // Results are cached per runtime type, including a missing property, which yields
            // null.
            if (!SkinProperty.TryGetValue(o.GetType(), out var info))
                SkinProperty[o.GetType()] = info = o.GetType().GetProperty("SelectedPlayerSkin");
            return info?.GetValue(o) as string;
        }

        private static readonly Dictionary<Type, PropertyInfo> SkinProperty = new Dictionary<Type, PropertyInfo>();
    }
}
