/*
 * The mod's start and its per-frame entry points. OnInitializeMelon reads the building list from
 * buildings.json in DataFolder, loads the saved edits and applies the Harmony patches. A scene load
 * releases the NPCs of every interior, forgets the interiors of the old scene and reloads the
 * edits. OnUpdate runs each step in turn, opens interiors near the player once a second, and reads
 * the editor key (F8) and the debug keys (F9 position, F10 probe, F11 nearest door).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

namespace WelroRel
{
    public partial class Core : MelonMod
    {
        List<BuildingData> _buildings = new List<BuildingData>();
        float _nextCheck;

        static string BuildingsPath => Path.Combine(MelonEnvironment.ModsDirectory, DataFolder, "buildings.json");

        public override void OnInitializeMelon()
        {
            Instance = this;
            try
            {
                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var f = JsonSerializer.Deserialize<BuildingsFile>(File.ReadAllText(BuildingsPath), opts);
                if (f?.buildings != null) _buildings = f.buildings;
                LoggerInstance.Msg($"[Data] {_buildings.Count} buildings loaded from {BuildingsPath}");
            }
            catch (Exception e) { LoggerInstance.Error("[Data] Error reading buildings.json: " + e.Message); }
            LoadEdits();
            ApplyPatches();
            PatchEstateAgent();
            PatchGridItems();
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            // The old scene's objects are gone: the editor closes, NPCs go back to the game and
            // every interior is built again in the new scene.
            SetBuild(false);
            foreach (var st in _states.Values) ReleaseNpcs(st);
            _states.Clear();
            _sceneLoadedAt = Time.time;
            // The old scene's renderers and stay events are gone, and the catalog is filled anew.
            _rCache = null; _stayEventsNext = 0f; _customLoaded = false;
            // The once-per-scene steps start afresh, and what they kept of the old scene's
            // properties, floors, posters, agent and route preview copies goes; the saves and
            // registered items stay.
            _npcPass = 0; _npcRetryAt = -1f; _propsDumped = false; _trashDone = false; _trashAt = Time.time + 60f;
            _realProps.Clear(); _realTried.Clear(); _listings.Clear(); _listingDone.Clear(); _rayListed.Clear();
            _ownSynced.Clear(); _houseGrids.Clear(); _gridFailed.Clear(); _signFailed.Clear(); _ghosts.Clear(); _simGhosts.Clear();
            LoadEdits();
        }

        public override void OnUpdate()
        {
            if (Input.GetKeyDown(KeyCode.F8) && !Typing) SetBuild(!_build);
            if (Input.GetKeyDown(KeyCode.F9)) LogPosition();
            if (Input.GetKeyDown(KeyCode.F10)) ProbeFacing();
            if (Input.GetKeyDown(KeyCode.F11)) DebugToggleNearestDoor();
            if (Input.GetKeyDown(KeyCode.B) && !_build && !Typing) SetBagMenu(!_bagMenu);
            HousingUpdate();
            ItemsUpdate();
            ShopUpdate();
            TeleportUpdate();
            InteriorCheck();
            NpcStep();
            HouseGridStep();
            ModelLoadStep();
            TrashStep();
            ApplyJobsStep();
            BackgroundStep();
            AnimateDoors(Time.deltaTime);
            if (_build) UpdateBuild();
            UpdateUI();
        }

        /// <summary>
        /// Once a second (at once after a teleport), opens the interior of each building whose
        /// door is within 40 m of the camera, in the editor's activation order.
        /// </summary>
        void InteriorCheck()
        {
            if (_build || Time.time < _nextCheck) return;
            _nextCheck = Time.time + 1f;
            var cam = Camera.main;
            if (cam == null) return;
            foreach (var b in _buildings)
            {
                bool free = b.freeBox != null && b.freeBox.Length == 6;
                if (!free && string.IsNullOrEmpty(b.rootPath) && !(!string.IsNullOrEmpty(b.root) && b.blockers != null && b.blockers.Length > 0)) continue;
                if (b.pos == null || b.pos.Length < 3) continue;
                if (Vector3.Distance(cam.transform.position, new Vector3(b.pos[0], b.pos[1], b.pos[2])) > 40f) continue;
                if (!_states.TryGetValue(b.id, out var st)) { st = new InteriorState { Id = b.id }; _states[b.id] = st; }
                if (st.Active || st.Failed) continue;
                if (free) ActivateFree(b, st);
                else if (!string.IsNullOrEmpty(b.rootPath)) ActivateExisting(b, st);
                else Activate(b, st, new Vector3(b.pos[0], b.pos[1], b.pos[2]));
            }
        }
    }
}
