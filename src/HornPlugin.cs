/*
 * Loads the horn prefab from an asset bundle, turns it into a sellable item at a fixed slot of the
 * game's prefab directory, and places a shop spawner for it in one scene. Awake binds the
 * hook-offset settings and starts Preparar. Preparar waits for PrefabsDirectory.instance, adds
 * HornItem and SaveablePrefab, grows both directory arrays and sets registrado. It then calls
 * RegistrarColgado and starts PonerEnTienda if the shop scene is already loaded. PonerEnTienda
 * also runs on each later load of that scene, but first polls until registrado is true, so
 * prefabCuerno is ready before it is used.
 */
using System;
using System.Collections;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace HornMod
{
    [BepInPlugin("com.hornmod.vikinghorn", "Viking Horn", "1.0.0")]
    public class HornPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Compared with the loaded scene's name in AlCargarEscena, and looked up again in Preparar
        /// for a scene loaded before registration ended.
        /// </summary>
        private const string escenaTienda = "island 21 M (siren song)";
        private const string raizTienda = "island 21 M (siren song) scenery";
        /// <summary>
        /// Applied as localPosition, so it is relative to the raizTienda object, not the world.
        /// </summary>
        private static readonly Vector3 posicionTienda = new Vector3(28.444f, 2.29f, 31.543f);
        private static readonly Vector3 giroTienda = new Vector3(0f, 0f, 0f);
        private GameObject prefabCuerno;
        /// <summary>
        /// Becomes true only after both directory arrays hold the horn; until then every
        /// PonerEnTienda waits in one-second steps.
        /// </summary>
        private bool registrado;

        // Posicion/giro al colgarlo en el gancho (via HooksHangMore). Se pueden
        // modificar desde el configurador de mods.
        private ConfigEntry<float> colgPosX;
        private ConfigEntry<float> colgPosY;
        private ConfigEntry<float> colgPosZ;
        private ConfigEntry<float> colgRotX;
        private ConfigEntry<float> colgRotY;
        private ConfigEntry<float> colgRotZ;

        void Awake()
        {
            Logger.LogInfo("Viking Horn cargado correctamente");

            // Valores por defecto del cuerno colgado en el gancho
            colgPosX = Config.Bind<float>("Colgar en gancho", "PosicionX", 0.07f, "Desplazamiento X respecto al gancho");
            // These six values are read only once, in RegistrarColgado, right after registration.
            colgPosY = Config.Bind<float>("Colgar en gancho", "PosicionY", 0.18f, "Desplazamiento Y (arriba/abajo) respecto al gancho");
            colgPosZ = Config.Bind<float>("Colgar en gancho", "PosicionZ", -0.09f, "Desplazamiento Z respecto al gancho");
            colgRotX = Config.Bind<float>("Colgar en gancho", "GiroX", 0f, "Giro en grados, eje X");
            colgRotY = Config.Bind<float>("Colgar en gancho", "GiroY", 0f, "Giro en grados, eje Y");
            colgRotZ = Config.Bind<float>("Colgar en gancho", "GiroZ", -90f, "Giro en grados, eje Z");

            // Covers scenes loaded after Awake; a scene already open when registration ends is
            // handled at the end of the registration steps in Preparar.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += AlCargarEscena;
            StartCoroutine(Preparar());
        }

        private void AlCargarEscena(UnityEngine.SceneManagement.Scene escena, UnityEngine.SceneManagement.LoadSceneMode modo)
        {
            if (escena.name == escenaTienda)
            {
                StartCoroutine(PonerEnTienda());
            }
        }

        /// <summary>
        /// Crea el spawner del cuerno dentro de la escena de la tienda
        /// </summary>
        private IEnumerator PonerEnTienda()
        {
            // esperar a que el registro haya terminado
            while (!registrado) { yield return new WaitForSeconds(1f); }

            // dar tiempo a que la escena acabe de montarse
            GameObject raiz = null;
            // Up to 30 lookups one second apart, so the spawner is given up about 30 seconds after
            // registration if the root never appears.
            for (int intento = 0; intento < 30; intento++)
            {
                raiz = GameObject.Find(raizTienda);
                if (raiz != null) { break; }
                yield return new WaitForSeconds(1f);
            }
            if (raiz == null)
            {
                Logger.LogError("TIENDA: no encuentro " + raizTienda);
                yield break;
            }

            // si ya estaba (recarga de escena) no se duplica
            if (raiz.transform.Find("cuerno spawner") != null) { yield break; }

            // The name lookup just above stops a second coroutine for the same scene load, one
            // from AlCargarEscena and one from Preparar, from adding a second spawner. No yield
            // lies between that check and this line.
            GameObject spawner = new GameObject("cuerno spawner");
            spawner.transform.parent = raiz.transform;
            spawner.transform.localPosition = posicionTienda;
            spawner.transform.localRotation = Quaternion.Euler(giroTienda);

            MeshFilter filtro = spawner.AddComponent<MeshFilter>();
            // The prefab root must carry a MeshFilter, or this line throws and the coroutine ends
            // without a spawner.
            filtro.sharedMesh = prefabCuerno.GetComponent<MeshFilter>().sharedMesh;
            spawner.AddComponent<MeshRenderer>();

            ShopItemSpawner tienda = spawner.AddComponent<ShopItemSpawner>();
            tienda.itemPrefab = prefabCuerno;

            Logger.LogInfo("TIENDA: spawner del cuerno creado en " + raizTienda);
        }

        // Carga el bundle y registra el cuerno en cuanto hay partida
        private IEnumerator Preparar()
        {
            // The bundle must sit in the same folder as the plugin DLL and be named exactly
            // horn_bundle.
            string ruta = Path.Combine(Path.GetDirectoryName(Info.Location), "horn_bundle");
            if (!File.Exists(ruta))
            {
                Logger.LogError("No encuentro horn_bundle en: " + ruta);
                yield break;
            }

            var peticion = AssetBundle.LoadFromFileAsync(ruta);
            // Yielding the async request resumes the coroutine only once the bundle has finished
            // loading.
            yield return peticion;

            AssetBundle bundle = peticion.assetBundle;
            if (bundle == null) { Logger.LogError("No he podido abrir horn_bundle"); yield break; }

            prefabCuerno = bundle.LoadAsset<GameObject>("cuerno vikingo");
            if (prefabCuerno == null) { Logger.LogError("No encuentro el prefab 'cuerno vikingo' dentro del paquete"); yield break; }

            // espera a que haya partida
            while (PrefabsDirectory.instance == null) { yield return new WaitForSeconds(1f); }
            yield return new WaitForSeconds(2f);

            // The components are added to the loaded prefab itself, so every copy spawned from it
            // carries them.
            HornItem item = prefabCuerno.AddComponent<HornItem>();
            item.holdDistance = 1.15f;
            item.furniturePlaceHeight = .15f;
            item.mass = 1f;
            item.value = 100;
            item.name = "viking horn";
            item.category = TransactionCategory.instrument;
            item.inventoryScale = 1f;
            item.floaterHeight = 1.6f;
            item.allowPlacingItems = true;
            item.big = false;

            // Its prefabIndex is set to indiceFijo below, so saved horns refer to the same slot on
            // reload.
            SaveablePrefab salvado = prefabCuerno.AddComponent<SaveablePrefab>();

            // Meter el cuerno en una posicion fija del array. Si ya esta ocupada
            // por otro objeto no se registra, para no pisarlo.
            PrefabsDirectory directorio = PrefabsDirectory.instance;
            // A directory shorter than indiceFijo counts as a free slot. Only an occupied slot
            // inside the array stops registration.
            if (indiceFijo < directorio.directory.Length && directorio.directory[indiceFijo] != null)
            {
                Logger.LogError("La posicion " + indiceFijo + " ya esta ocupada por otro objeto: no registro el cuerno para no pisarlo");
                yield break;
            }

            // si no hay array suficiente se amplia
            int tam = Mathf.Max(Mathf.Max(directorio.directory.Length, directorio.shipItems.Length), indiceFijo + 1);

            // Both arrays get the same size, so the slot holds the prefab in one and its HornItem
            // in the other. Example: directory 500 and shipItems 480 give max(500, 480, 20391) =
            // 20391, so the last index is 20390.
            GameObject[] nuevoDirectorio = new GameObject[tam];
            directorio.directory.CopyTo(nuevoDirectorio, 0);
            nuevoDirectorio[indiceFijo] = prefabCuerno;
            directorio.directory = nuevoDirectorio;

            ShipItem[] nuevosObjetos = new ShipItem[tam];
            directorio.shipItems.CopyTo(nuevosObjetos, 0);
            nuevosObjetos[indiceFijo] = item;
            directorio.shipItems = nuevosObjetos;

            salvado.prefabIndex = indiceFijo;
            registrado = true;
            Logger.LogInfo("Cuerno registrado en la posicion " + indiceFijo);
            RegistrarColgado();

            // For a shop scene that loaded before registrado was true, AlCargarEscena may already
            // have a waiting coroutine; the duplicate check in PonerEnTienda absorbs the second
            // one.
            if (UnityEngine.SceneManagement.SceneManager.GetSceneByName(escenaTienda).isLoaded) { StartCoroutine(PonerEnTienda()); }

            LogOcupados("al registrar");

            // Polls once a second until loading is over and the game is playing, then waits 5 more
            // seconds before the final check.
            while (GameState.currentlyLoading || GameState.justStarted || !GameState.playing)
            {
                yield return new WaitForSeconds(1f);
            }

            yield return new WaitForSeconds(5f);
            LogOcupados("con la partida cargada");
            GameObject[] dirFinal = PrefabsDirectory.instance.directory;
            // Only reports a lost slot, by length or by a different object, and does not register
            // again.
            if (dirFinal.Length <= indiceFijo || dirFinal[indiceFijo] != prefabCuerno)
            {
                Logger.LogError("AVISO: otro mod ha pisado la posicion " + indiceFijo + " del cuerno");
            }
        }

        // Registra el cuerno como prenda colgante en HooksHangMore (si esta
        // instalado). Se hace por reflection para no depender de ello.
        private void RegistrarColgado()
        {
            try
            {
                const string tipoHooksHangMore = "HooksHangMore.HHM_Plugin";
                System.Reflection.Assembly ensamblado = null;
                foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Searches every loaded assembly for the type by full name, so no compile-time
                    // reference is needed.
                    if (asm.GetType(tipoHooksHangMore) != null) { ensamblado = asm; break; }
                }
                if (ensamblado == null)
                {
                    Logger.LogInfo("COLGAR: HooksHangMore no esta instalado, el cuerno no se podra colgar");
                    return;
                }
                Type tipo = ensamblado.GetType(tipoHooksHangMore);
                // AddAttachedOffset guarda la posicion y el giro del cuerno
                // cuando se cuelga en el gancho.
                System.Reflection.MethodInfo metodo = tipo.GetMethod(
                    "AddAttachedOffset", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                // Offsets come from the config entries bound in Awake.
                Vector3 desplazamiento = new Vector3(colgPosX.Value, colgPosY.Value, colgPosZ.Value);
                Vector3 giro = new Vector3(colgRotX.Value, colgRotY.Value, colgRotZ.Value);

                if (metodo != null)
                {
                    // Static method, so the target is null. The name passed must match item.name
                    // set in Preparar for the offset to apply to this horn.
                    object resultado = metodo.Invoke(null, new object[] { "viking horn", desplazamiento, giro });
                    Logger.LogInfo("COLGAR: AddAttachedOffset('viking horn') -> " + resultado);
                }
                else
                {
                    Logger.LogWarning("COLGAR: esta version de HooksHangMore no tiene AddAttachedOffset");
                }
            }
            catch (Exception e)
            {
                // Any reflection or invocation failure is only logged as a warning. The horn stays
                // registered but cannot hang.
                Logger.LogWarning("COLGAR: no se pudo registrar el colgado: " + e.Message);
            }
        }

        // Vuelca al log todo lo que hay metido de la posicion 390 en adelante
        private void LogOcupados(string cuando)
        {
            // Scans from index 390 to the end of the directory and skips the horn's own slot.
            GameObject[] dir = PrefabsDirectory.instance.directory;
            string lista = "";
            int cuantos = 0;
            for (int i = 390; i < dir.Length; i++)
            {
                if (dir[i] != null && i != indiceFijo)
                {
                    cuantos++;
                    // The count includes every occupied slot, but the printed list stops after the
                    // first 80 indices.
                    if (cuantos <= 80) { lista += i + " "; }
                }
            }
            Logger.LogInfo("OCUPADOS (" + cuando + "): " + cuantos + " objetos de otros mods desde la posicion 390: " + lista);
        }
        /// <summary>
        /// The same index is used for both directory arrays and for SaveablePrefab.prefabIndex.
        /// </summary>
        private const int indiceFijo = 20390;
    }
}
