// The start: the game's part, with the skin that the first argument names worn.
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Helpers;
using Microsoft.Xna.Framework;
using Monocle;
using NoelAlice;
using System;

// Loads NoelAliceModule beside a skin helper whose settings skin is the first argument, or null
// without one. It then prints the texture a newly made crying Badeline gets, and the draw log of
// one bloom pass over a level that holds an Alice sprite at (100, 50).
SkinModHelperPlusModule skins = new SkinModHelperPlusModule();
((SkinModHelperPlusSettings)skins._Settings).SelectedPlayerSkin = args.Length > 0 ? args[0] : null;
NoelAliceModule module = new NoelAliceModule();
Everest.Modules.Add(skins);
Everest.Modules.Add(module);
module.Load();

Level level = new Level();
Engine.Scene = level;
NPC06_Badeline_Crying crying = new NPC06_Badeline_Crying(new EntityData(), Vector2.Zero);
Console.WriteLine("Crying Badeline's white: " + ((Image)crying.Components[0]).Texture.AtlasPath);

Entity alice = new Entity { Position = new Vector2(100, 50) };
alice.Add(new Sprite { Texture = new MTexture("characters/badeline/Beltafen/NoelAlice/idle00", 32, 32), Origin = new Vector2(16, 32) });
level.Entities.Add(alice);
new BloomRenderer().Apply(null, level);
// The stub SpriteBatch has logged each Begin, Draw and End in order, so this prints one line per
// step.
Console.WriteLine(string.Join("\n", Draw.SpriteBatch.Log));
