/*
 * Tests NoelAliceModule against the stubs. Each test gets a freshly loaded module and a level
 * holding one entity with an Alice sprite and a player sprite, and Dispose unloads the module.
 * Wear sets the skin helper's settings skin, session skin and current scene. White and Bloom then
 * read back what the hooked constructor and bloom pass produce.
 */
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Helpers;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using Xunit;

namespace NoelAlice.Tests
{
    // One skin helper serves all tests, as the module keeps the first it finds.
    public class NoelAliceModuleTests : IDisposable
    {
        private const string Alice = "characters/badeline/Beltafen/NoelAlice/idle00";
        /// <summary>
        /// This is what the stub Apply logs for its one Additive batch, so every Bloom result ends
        /// with it.
        /// </summary>
        private const string MaskStep = "Begin SourceAlpha Add One on All|End";
        private static readonly SkinModHelperPlusModule Skins = new SkinModHelperPlusModule();
        private readonly NoelAliceModule module = new NoelAliceModule();
        private readonly Level level = new Level();

        static NoelAliceModuleTests() => Everest.Modules.Add(Skins);

        public NoelAliceModuleTests()
        {
            module.Load();
            Entity entity = new Entity { Position = new Vector2(100, 50) };
            entity.Add(new Sprite { Texture = new MTexture(Alice, 32, 32), Origin = new Vector2(16, 32) });
            entity.Add(new Sprite { Texture = new MTexture("characters/player/idle00", 32, 32) });
            level.Entities.Add(entity);
        }

        public void Dispose() => module.Unload();

        private static void Wear(string settings, string session, Scene scene)
        {
            ((SkinModHelperPlusSettings)Skins._Settings).SelectedPlayerSkin = settings;
            ((SkinModHelperPlusSession)Skins._Session).SelectedPlayerSkin = session;
            Engine.Scene = scene;
        }

        private static string White() => ((Image)new NPC06_Badeline_Crying(new EntityData(), Vector2.Zero).Components[0]).Texture.AtlasPath;

        private string Bloom()
        {
            Draw.SpriteBatch.Log.Clear();
            new BloomRenderer().Apply(null, level);
            return string.Join("|", Draw.SpriteBatch.Log);
        }

        [Fact]
        public void CryingBadelineWearsCalmWhiteOnlyWhenThePackIsWorn()
        {
            // Out of a level the settings count, and so does a name that starts with the pack's.
            Wear("Beltafen_Noel_Friends_Alice_Blue", "Other", null);
            Assert.Equal("characters/badelineBoss/Beltafen/NoelAlice/calm_white", White());

            // In a level the session's skin counts, so "Other" there keeps the game's white even
            // though the settings name the pack.
            Wear("Beltafen_Noel_Friends_Alice", "Other", level);
            Assert.Equal("characters/badeline/white", White());
        }

        [Fact]
        public void BloomIsKeptOffAliceBeforeTheMaskStep()
        {
            Wear(null, "Beltafen_Noel_Friends_Alice", level);
            // Wearing the pack adds a batch ahead of the mask step that writes only alpha, with a
            // zero source and an inverse-source-alpha destination. The gradient and Alice sprite
            // therefore lower the alpha already there, and the player sprite is not drawn in it.
            Assert.Equal("Begin Zero Add InverseSourceAlpha on Alpha" +
                "|Draw util/bloomgradient at {X:100 Y:34} origin {X:32 Y:32} {R:229 G:229 B:229 A:229} scale {X:0.7 Y:0.7}" +
                "|Draw " + Alice + " at {X:100 Y:50} origin {X:16 Y:32} {R:229 G:229 B:229 A:229} scale {X:1 Y:1}|End|" + MaskStep, Bloom());
            Assert.Equal(Color.White, ((Image)level.Entities[0].Components[0]).Color);

            Wear(null, "Other", level);
            Assert.Equal(MaskStep, Bloom());
        }

        [Fact]
        public void UnloadTakesBothHooksOff()
        {
            Wear("Beltafen_Noel_Friends_Alice", null, level);
            // Unload runs here and again in Dispose.
            module.Unload();
            Assert.Equal("characters/badeline/white", White());
            Assert.Equal(MaskStep, Bloom());
        }
    }
}
