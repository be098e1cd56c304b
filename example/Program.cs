// One game session: this program plays the mod loader's and the game's part on the stand-ins in
// stubs/, and prints what happens, the mod's own log lines included.
using System;
using System.Reflection;
using HooksHangMore;
using UnityEngine;
using UnityEngine.SceneManagement;

const float frame = 1f / 60f;

// The loader, at game start: it loads every installed mod, then adds the plug-in to a GameObject.
Assembly.Load("HooksHangMore");
new GameObject("BepInEx_Manager").AddComponent<HornMod.HornPlugin>();

// The game: its prefab directory already holds items, some of other mods from slot 390 up.
GameState.currentlyLoading = true;
PrefabsDirectory directorio = new GameObject("prefabs directory").AddComponent<PrefabsDirectory>();
directorio.directory = new GameObject[500];
directorio.shipItems = new ShipItem[500];
foreach (int slot in new[] { 3, 7, 390, 412 })
{
    directorio.shipItems[slot] = new GameObject("item " + slot).AddComponent<ShipItem>();
    directorio.directory[slot] = directorio.shipItems[slot].gameObject;
}
for (int f = 0; f < 180; f++) { EngineHost.PlayFrame(frame); }
GameState.currentlyLoading = false;
GameState.playing = true;

SceneManager.LoadScene("island 21 M (siren song)");
Transform raiz = new GameObject("island 21 M (siren song) scenery").transform, spawner = null;
for (int f = 0; f < 3600 && (spawner = raiz.Find("cuerno spawner")) == null; f++) { EngineHost.PlayFrame(frame); }
GameObject prefab = spawner.GetComponent<ShopItemSpawner>().itemPrefab;
Console.WriteLine($"GAME: the shop's spawner stands at {spawner.localPosition} and sells \"{prefab.name}\"");

// Buying it, as the shop does, and holding it in the player's hand.
GameObject hand = new GameObject("player hand");
ShipItem horn = GameObject.Instantiate(prefab).GetComponent<ShipItem>();
horn.OnLoad();
horn.sold = true;
horn.OnBuy();
horn.held = hand;
AudioSource sound = horn.GetComponent<AudioSource>();
Hold(horn, true, 5);
Show("alt held right after buying, not let go since");
Hold(horn, false, 1);
Hold(horn, true, 60);
Show("alt let go once, then held for a second");
float released = 0f;
do
{
    Hold(horn, false, 1);
    released += frame;
    Console.WriteLine($"GAME: {released:0.###} s after release: volume {sound.volume:0.###}, playing {sound.isPlaying}");
}
while (sound.isPlaying);
Console.WriteLine($"GAME: the sound stopped and its volume is back at {sound.volume}");
for (int f = 0; f < 60 && horn.holdDistance != 1.15f; f += 10)
{
    Hold(horn, false, 10);
    Show("easing back");
}

// Loading a save: the horn comes back from the prefab directory at its saved index.
int index = prefab.GetComponent<SaveablePrefab>().prefabIndex;
horn = GameObject.Instantiate(PrefabsDirectory.instance.directory[index]).GetComponent<ShipItem>();
horn.OnLoad();
horn.sold = true;
horn.held = hand;
sound = horn.GetComponent<AudioSource>();
Hold(horn, true, 1);
Show($"a horn loaded from slot {index} of the save, alt held at once");

Vector3[] colgado = HHM_Plugin.attachedOffsets["viking horn"];
Console.WriteLine($"GAME: the hook mod holds \"viking horn\" at offset {colgado[0]}, rotation {colgado[1]}");
for (int f = 0; f < 600; f++) { EngineHost.PlayFrame(frame); }

// What the game does each frame: the hand puts the held item in place, OnAltHeld while the alt
// button is down, the engine's frame, then ExtraLateUpdate.
void Hold(ShipItem item, bool alt, int frames)
{
    for (int f = 0; f < frames; f++)
    {
        if (item.held != null) { item.transform.localRotation = Quaternion.identity; }
        if (alt) { item.OnAltHeld(); }
        EngineHost.PlayFrame(frame);
        item.ExtraLateUpdate();
    }
}

void Show(string when)
{
    Quaternion q = horn.transform.localRotation;
    double turn = 2 * Math.Atan2(q.y, q.w) * 180 / Math.PI;
    Console.WriteLine($"GAME: {when}: hold distance {horn.holdDistance:0.###}, height {horn.holdHeight:0.###}, turn {turn:0.#} degrees, sound playing {sound.isPlaying}");
}
