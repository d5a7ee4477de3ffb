// Stand-ins for Celeste, its engine Monocle, Everest (Celeste.Mod), SkinModHelperPlus and MonoMod's
// hooks: only what NoelAliceModule, the example and the tests use.
using Celeste;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;

namespace Monocle
{
    public class Scene
    {
        public List<Entity> Entities = new List<Entity>();
    }

    public class Camera
    {
        public Matrix Matrix = Matrix.Identity;
    }

    public static class Engine
    {
        public static Scene Scene;
    }

    public class Entity
    {
        public Vector2 Position;
        public bool Visible = true;
        public List<Component> Components = new List<Component>();

        public void Add(Component component)
        {
            component.Entity = this;
            Components.Add(component);
        }
    }

    public class Component
    {
        public Entity Entity;
        public bool Visible = true;
    }

    public class Image : Component
    {
        public MTexture Texture;
        public Vector2 Origin, Scale = Vector2.One;
        public Color Color = Color.White;

        /// <summary>
        /// In this stub, RenderPosition is just the entity's position, unlike Monocle, which adds
        /// the component's own Position to it.
        /// </summary>
        public Vector2 RenderPosition => Entity.Position;

        public void Render() => Texture.Draw(RenderPosition, Origin, Color, Scale);
    }

    public class Sprite : Image { }

    public class MTexture(string atlasPath, int width, int height)
    {
        public string AtlasPath = atlasPath;
        public int Width = width, Height = height;

        public void Draw(Vector2 position, Vector2 origin, Color color, Vector2 scale) =>
            Monocle.Draw.SpriteBatch.Log.Add($"Draw {AtlasPath} at {position} origin {origin} {color} scale {scale}");

        public void DrawCentered(Vector2 position, Color color, float scale) =>
            Draw(position, new Vector2(Width, Height) / 2f, color, new Vector2(scale));
    }

    public class Atlas : Dictionary<string, MTexture>
    {
        public bool Has(string id) => ContainsKey(id);
    }

    public static class Draw
    {
        public static SpriteBatch SpriteBatch = new SpriteBatch();
    }

    // With no graphics device, the batch renders nothing: it writes down what it is asked to do.
    public class SpriteBatch
    {
        public List<string> Log = new List<string>();

        /// <summary>
        /// This Begin logs only the blend state and ignores the sort mode, sampler, depth,
        /// rasterizer, effect and transform, unlike XNA's SpriteBatch, which renders the batch with
        /// all of them.
        /// </summary>
        public void Begin(SpriteSortMode sortMode, BlendState blend, SamplerState sampler = null, DepthStencilState depth = null,
            RasterizerState rasterizer = null, Effect effect = null, Matrix transform = default) =>
            Log.Add($"Begin {blend.AlphaSourceBlend} {blend.AlphaBlendFunction} {blend.AlphaDestinationBlend} on {blend.ColorWriteChannels}");

        public void End() => Log.Add("End");
    }
}

namespace Celeste
{
    public class EntityData { }

    public class Level : Scene
    {
        public Camera Camera = new Camera();
    }

    public class LevelLoader : Scene { }

    public static class GFX
    {
        public static Atlas Game = new Atlas { ["util/bloomgradient"] = new MTexture("util/bloomgradient", 64, 64) };

        // Each PNG that a mod puts beside the program joins the game's gradient, keyed by its path there.
        static GFX()
        {
            string root = AppContext.BaseDirectory + "Graphics/Atlases/Gameplay/";
            foreach (string file in Directory.GetFiles(root, "*.png", SearchOption.AllDirectories))
            {
                // A PNG's width and height are big-endian at bytes 16 and 20.
                byte[] png = File.ReadAllBytes(file);
                string path = file[root.Length..^4];
                Game[path] = new MTexture(path, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
            }
        }
    }

    public class NPC06_Badeline_Crying : Entity
    {
        private Image white;

        public NPC06_Badeline_Crying(EntityData data, Vector2 offset) => Construct(On.Celeste.NPC06_Badeline_Crying.Hooks.Count, data, offset);

        // The last hook added runs first, and each one's orig is the next, down to the body.
        private void Construct(int hooks, EntityData data, Vector2 offset)
        {
            if (hooks == 0)
                Add(white = new Image { Texture = new MTexture("characters/badeline/white", 32, 32) });
            else
                On.Celeste.NPC06_Badeline_Crying.Hooks[hooks - 1]((self, d, o) => self.Construct(hooks - 1, d, o), this, data, offset);
        }
    }

    public class BloomRenderer
    {
        public static BlendState BlurredScreenToMask = BlendState.Additive;

        /// <summary>
        /// In this stub, Apply ignores its target and scene and only opens and closes one batch
        /// with BlurredScreenToMask, unlike Celeste's, which renders the scene's bloom.
        /// </summary>
        public void Apply(MTexture target, Scene scene)
        {
            Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlurredScreenToMask);
            Draw.SpriteBatch.End();
        }
    }
}

namespace Celeste.Mod
{
    public abstract class EverestModule
    {
        public EverestModuleMetadata Metadata;
        public object _Settings, _Session;

        public abstract void Load();
        public abstract void Unload();
    }

    public class EverestModuleMetadata
    {
        public string Name;
    }

    public static class Everest
    {
        public static List<EverestModule> Modules = new List<EverestModule>();
    }
}

namespace Celeste.Mod.Helpers
{
    public class SkinModHelperPlusModule : EverestModule
    {
        public SkinModHelperPlusModule()
        {
            Metadata = new EverestModuleMetadata { Name = "SkinModHelperPlus" };
            _Settings = new SkinModHelperPlusSettings();
            _Session = new SkinModHelperPlusSession();
        }

        public override void Load() { }
        public override void Unload() { }
    }

    public class SkinModHelperPlusSettings
    {
        public string SelectedPlayerSkin { get; set; }
    }

    public class SkinModHelperPlusSession
    {
        public string SelectedPlayerSkin { get; set; }
    }
}

namespace MonoMod.Cil
{
    // The method's IL, as Harmony hands it to a transpiler.
    public class ILContext(IEnumerable<CodeInstruction> instructions) : List<CodeInstruction>(instructions) { }

    public class ILCursor(ILContext context)
    {
        public int Index;

        public bool TryGotoNext(Func<CodeInstruction, bool> predicate)
        {
            int found = context.FindIndex(Index, predicate.Invoke);
            if (found >= 0) Index = found;
            return found >= 0;
        }

        // A Cecil opcode becomes the System.Reflection.Emit one of the same name.
        public void Emit(Mono.Cecil.Cil.OpCode opcode) =>
            context.Insert(Index++, new CodeInstruction((OpCode)typeof(OpCodes).GetField(opcode.Code.ToString()).GetValue(null)));

        /// <summary>
        /// Only the delegate's method is called and its target is dropped, unlike MonoMod, whose
        /// EmitDelegate also carries a delegate's captured target.
        /// </summary>
        public void EmitDelegate<T>(T callback) where T : Delegate => context.Insert(Index++, new CodeInstruction(OpCodes.Call, callback.Method));
    }

    public static class ILPatternMatchingExt
    {
        public static bool MatchLdsfld<T>(this CodeInstruction instr, string name) => instr.LoadsField(AccessTools.Field(typeof(T), name));
    }
}

namespace MonoMod.RuntimeDetour
{
    // Harmony rewrites a method from its original IL with all its manipulators, whenever they change.
    public static class ILHook
    {
        private static readonly Harmony Harmony = new Harmony("ILHook");
        private static readonly Dictionary<MethodBase, Action<ILContext>> Manipulators = new Dictionary<MethodBase, Action<ILContext>>();

        public static void Add(MethodBase method, Action<ILContext> manipulator) => Patch(method, Manipulators.GetValueOrDefault(method) + manipulator);

        public static void Remove(MethodBase method, Action<ILContext> manipulator) => Patch(method, Manipulators.GetValueOrDefault(method) - manipulator);

        private static void Patch(MethodBase method, Action<ILContext> manipulators)
        {
            Manipulators[method] = manipulators;
            Harmony.Unpatch(method, HarmonyPatchType.Transpiler, Harmony.Id);
            if (manipulators != null) Harmony.Patch(method, transpiler: new HarmonyMethod(typeof(ILHook), nameof(Transpiler)));
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            ILContext context = new ILContext(instructions);
            Manipulators[original](context);
            return context;
        }
    }
}

namespace On.Celeste
{
    public static class NPC06_Badeline_Crying
    {
        public delegate void orig_ctor(global::Celeste.NPC06_Badeline_Crying self, EntityData data, Vector2 offset);
        public delegate void hook_ctor(orig_ctor orig, global::Celeste.NPC06_Badeline_Crying self, EntityData data, Vector2 offset);

        public static List<hook_ctor> Hooks = new List<hook_ctor>();

        public static event hook_ctor ctor { add => Hooks.Add(value); remove => Hooks.Remove(value); }
    }
}

namespace IL.Celeste
{
    public static class BloomRenderer
    {
        private static readonly MethodBase ApplyMethod = typeof(global::Celeste.BloomRenderer).GetMethod("Apply");

        public static event Action<ILContext> Apply { add => ILHook.Add(ApplyMethod, value); remove => ILHook.Remove(ApplyMethod, value); }
    }
}
