using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HooksHangMore;
using HornMod;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The engine stand-in's state is static: one test at a time, each from a new game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class HornTests
{
    /// <summary>
    /// One frame at 60 frames a second, so Play(3f) steps the engine about 180 times.
    /// </summary>
    const float frame = 1f / 60f;
    const string escena = "island 21 M (siren song)";
    /// <summary>
    /// BaseUnityPlugin puts the config under BepInEx/config with the plug-in's GUID. Deleting it
    /// here makes each test start from freshly written defaults.
    /// </summary>
    static readonly string configuracion = Path.Combine("BepInEx", "config", "com.hornmod.vikinghorn.cfg");
    /// <summary>
    /// The asset bundle sits beside the plug-in assembly. The broken-bundle test overwrites it and
    /// restores it in finally.
    /// </summary>
    static readonly string bundle = Path.Combine(Path.GetDirectoryName(typeof(HornPlugin).Assembly.Location), "horn_bundle");
    readonly StringWriter log = new StringWriter();
    PrefabsDirectory directorio;

    public HornTests()
    {
        // ManualLogSource writes to the console, so capturing it lets tests search the plug-in's
        // log lines.
        Console.SetOut(log);
        if (File.Exists(configuracion)) { File.Delete(configuracion); }
    }

    // As the loader and the game do: the hook mod loaded, the plug-in added, a prefab directory
    // holding items at slot 3 and at the slot taken, frames played for the seconds given.
    void StartGame(int taken = 3, float seconds = 3f)
    {
        EngineHost.Reset();
        // Offsets left by an earlier test would hide whether this load set them.
        HHM_Plugin.attachedOffsets.Clear();
        Assembly.Load("HooksHangMore");
        new GameObject("loader").AddComponent<HornPlugin>();
        directorio = new GameObject("directory").AddComponent<PrefabsDirectory>();
        // Ten slots at least, and always room for the taken slot: StartGame(20390) makes 20391.
        directorio.directory = new GameObject[Math.Max(10, taken + 1)];
        directorio.shipItems = new ShipItem[10];
        directorio.directory[3] = new GameObject("item 3");
        directorio.directory[taken] = new GameObject("item " + taken);
        Play(seconds);
    }

    static void Play(float seconds)
    {
        for (float t = 0f; t < seconds; t += frame) { EngineHost.PlayFrame(frame); }
    }

    Transform Shop()
    {
        SceneManager.LoadScene(escena);
        // The scenery root is named after the scene. Find gives null when no spawner was put under
        // it, and the taken-slot test relies on that.
        Transform raiz = new GameObject(escena + " scenery").transform;
        Play(3f);
        return raiz.Find("cuerno spawner");
    }

    static ShipItem Spawn(GameObject prefab)
    {
        ShipItem horn = GameObject.Instantiate(prefab).GetComponent<ShipItem>();
        horn.OnLoad();
        horn.sold = true;
        // A bare GameObject stands in for the hand. The last test sets held back to null.
        horn.held = new GameObject("hand");
        return horn;
    }

    // Each frame as the game plays it: the hand puts the horn in place, OnAltHeld while alt is
    // down, the engine's frame, ExtraLateUpdate.
    static void Hold(ShipItem horn, bool alt, int frames)
    {
        for (int f = 0; f < frames; f++)
        {
            // The rotation is reset at the start of every frame. Any turn read afterwards is
            // therefore what the horn applied within that frame.
            horn.transform.localRotation = Quaternion.identity;
            if (alt) { horn.OnAltHeld(); }
            EngineHost.PlayFrame(frame);
            horn.ExtraLateUpdate();
        }
    }

    // Bought in the shop, alt let go once, then held for a second.
    ShipItem PlayedHorn()
    {
        StartGame();
        ShipItem horn = Spawn(Shop().GetComponent<ShopItemSpawner>().itemPrefab);
        horn.OnBuy();
        // One frame with alt up comes first: a horn just bought ignores alt until it has been let
        // go once. The 60 frames that follow are one second of playing.
        Hold(horn, false, 1);
        Hold(horn, true, 60);
        return horn;
    }

    [Fact]
    public void Loading_WritesTheSixOffsets_AndAChangedOneReachesTheHookModNextLoad()
    {
        StartGame();
        string texto = File.ReadAllText(configuracion);
        Assert.Contains("[Colgar en gancho]", texto);
        foreach (string linea in new[] { "PosicionX = 0.07", "PosicionY = 0.18", "PosicionZ = -0.09", "GiroX = 0", "GiroY = 0", "GiroZ = -90" })
        {
            Assert.Contains(linea, texto);
        }
        // The next StartGame must read the edited 0.25 rather than the default 0.18.
        File.WriteAllText(configuracion, texto.Replace("PosicionY = 0.18", "PosicionY = 0.25"));
        StartGame();
        Assert.Equal(0.25f, HHM_Plugin.attachedOffsets["viking horn"][0].y);
    }

    [Fact]
    public void Registration_PutsThePrefabAtSlot20390OfBothGrownArrays()
    {
        StartGame();
        GameObject prefab = directorio.directory[20390];
        // Both arrays grow to 20391, making 20390 their last slot, while slot 3 keeps its item.
        Assert.Equal(20391, directorio.shipItems.Length);
        Assert.Equal("item 3", directorio.directory[3].name);
        Assert.Same(prefab.GetComponent<HornItem>(), directorio.shipItems[20390]);
        Assert.Equal(20390, prefab.GetComponent<SaveablePrefab>().prefabIndex);
    }

    [Fact]
    public void Shop_PlacesTheSpawnerUnderTheRoot_SellingThePrefabWithItsMesh()
    {
        StartGame();
        Transform spawner = Shop();
        GameObject prefab = directorio.directory[20390];
        Assert.Equal("(28.444, 2.29, 31.543)", spawner.localPosition.ToString());
        Assert.Same(prefab.GetComponent<MeshFilter>().sharedMesh, spawner.GetComponent<MeshFilter>().sharedMesh);
        Assert.NotNull(spawner.GetComponent<MeshRenderer>());
        Assert.Same(prefab, spawner.GetComponent<ShopItemSpawner>().itemPrefab);
    }

    [Fact]
    public void Hooks_TheHookModHoldsTheConfigsOffsetAndRotation()
    {
        StartGame();
        Vector3[] colgado = HHM_Plugin.attachedOffsets["viking horn"];
        Assert.Equal("(0.07, 0.18, -0.09) (0, 0, -90)", colgado[0] + " " + colgado[1]);
    }

    [Fact]
    public void Playing_AfterARelease_RaisesAndTurnsTheHornAndSoundsItOnce()
    {
        ShipItem horn = PlayedHorn();
        Quaternion giro = horn.transform.localRotation;
        Assert.InRange(horn.holdDistance, 0.35f, 0.36f);
        Assert.InRange(horn.holdHeight, -0.15f, -0.149f);
        // 2·atan2(y, w) gives, in degrees, a turn about the Y axis, so 89 to 90 means nearly a
        // quarter turn.
        Assert.InRange(2 * Math.Atan2(giro.y, giro.w) * 180 / Math.PI, 89, 90);
        Assert.True(horn.GetComponent<AudioSource>().isPlaying);
        // Single: the sound started once over the 60 frames, not on every frame alt was down.
        Assert.Single(log.ToString().Split('\n'), l => l.Contains("HornItem: sonando"));
    }

    [Fact]
    public void Stopping_FadesTheSoundIn012Seconds_RestoresItsVolume_AndEasesBack()
    {
        ShipItem horn = PlayedHorn();
        AudioSource sonido = horn.GetComponent<AudioSource>();
        int frames = 0;
        // Frames are counted until the sound stops, with a cap of 60. At 1/60 s a frame, 0.12 s is
        // 7.2 frames, so 8 frames (0.133 s) still fits the range.
        for (; sonido.isPlaying && frames < 60; frames++) { Hold(horn, false, 1); }
        Assert.InRange(frames * frame, 0.12f, 0.12f + frame);
        Assert.Equal(1f, sonido.volume);
        // Two seconds with alt up give the hold distance time to ease back to its resting 1.15.
        Hold(horn, false, 120);
        Assert.Equal(1.15f, horn.holdDistance);
    }

    [Fact]
    public void ATakenSlot_LeavesTheHornUnregisteredWithNoSpawner()
    {
        // The directory grows to 20391 with "item 20390" already in that slot, so the horn must
        // not take it.
        StartGame(20390);
        Assert.Equal("item 20390", directorio.directory[20390].name);
        Assert.Null(Shop());
        Assert.Contains("ya esta ocupada", log.ToString());
    }

    [Fact]
    public void AMissingOrBrokenBundle_LogsTheErrorAndRegistersNothing()
    {
        string original = File.ReadAllText(bundle);
        try
        {
            // There are three cases: no file, a file that is no bundle, and text that opens but
            // lacks the prefab. ElementAtOrDefault also gives null when the directory never grew
            // past ten.
            foreach (var (contenido, error) in new[] { ((string)null, "No encuentro horn_bundle"), ("no bundle", "No he podido abrir"), ("otro: MeshFilter", "No encuentro el prefab") })
            {
                if (contenido == null) { File.Delete(bundle); } else { File.WriteAllText(bundle, contenido); }
                StartGame();
                Assert.Contains(error, log.ToString());
                Assert.Null(directorio.directory.ElementAtOrDefault(20390));
            }
        }
        finally { File.WriteAllText(bundle, original); }
    }

    [Fact]
    public void TheSceneLoadedBeforeRegistrationEndsAndAgain_GivesOneSpawner()
    {
        // Only one second is played before the shop loads, so its scene arrives before
        // registration ends. Loading it again later must still leave a single spawner.
        StartGame(seconds: 1f);
        Shop();
        SceneManager.LoadScene(escena);
        Play(3f);
        Assert.Single(log.ToString().Split('\n'), l => l.Contains("TIENDA: spawner del cuerno creado"));
    }

    [Fact]
    public void AltRightAfterBuying_DoesNothingUntilLetGo_ButASavedHornPlaysAtOnce()
    {
        StartGame();
        GameObject prefab = Shop().GetComponent<ShopItemSpawner>().itemPrefab;
        // The saved horn comes from the slot the prefab's SaveablePrefab names and is never
        // bought, so alt plays it in its first frame.
        ShipItem comprado = Spawn(prefab), guardado = Spawn(directorio.directory[prefab.GetComponent<SaveablePrefab>().prefabIndex]);
        comprado.OnBuy();
        Hold(comprado, true, 30);
        Assert.False(comprado.GetComponent<AudioSource>().isPlaying);
        Assert.Equal(1.15f, comprado.holdDistance);
        Hold(guardado, true, 1);
        Assert.True(guardado.GetComponent<AudioSource>().isPlaying);
    }

    [Fact]
    public void WithNothingHeld_TheHornSnapsBackAtOnce()
    {
        ShipItem horn = PlayedHorn();
        // With no hand, one ExtraLateUpdate must return distance and height to rest without
        // easing.
        horn.held = null;
        horn.ExtraLateUpdate();
        Assert.Equal(1.15f, horn.holdDistance);
        Assert.Equal(0f, horn.holdHeight);
    }
}
