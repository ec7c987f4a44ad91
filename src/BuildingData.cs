/*
 * Plain data holders: BuildingData carries one building's settings as public get/set properties
 * with no logic or validation, and BuildingsFile wraps a list of them. Nothing here fills or
 * checks the values, so any property left unset keeps its default: null for strings, arrays, lists
 * and the nested object, zero for floats and false for bools.
 */
using System.Collections.Generic;
using static WelroRel.Core;

namespace WelroRel
{
    public class BuildingData
    {
        public string id { get; set; }
        public string name { get; set; }
        public string category { get; set; }
        /// <summary>
        /// The array length is not checked here, so code reading it has to test the length before
        /// indexing.
        /// </summary>
        public float[] pos { get; set; }
        public float yaw { get; set; }
        public string root { get; set; }
        public string[] blockers { get; set; }
        public string moveDoor { get; set; }
        public string shopOwner { get; set; }
        public string rootPath { get; set; }
        public string shellFrom { get; set; }
        public string shellRenderer { get; set; }
        public float shellInset { get; set; }
        public string[] enable { get; set; }
        public string cloneFrom { get; set; }
        public string[] cloneParts { get; set; }
        public string doorTrigger { get; set; }
        public string doorLeaf { get; set; }
        public bool autoRoot { get; set; }

        public float price { get; set; }
        /// <summary>
        /// Each entry is its own float array, and no length is fixed for it here.
        /// </summary>
        public List<float[]> gridRooms { get; set; }
        /// <summary>
        /// An unset value reads as zero and cannot be told apart from an explicit zero.
        /// </summary>
        public float gridFloorY { get; set; }
        public string gridGuid { get; set; }
        public List<FreeDoorData> freeDoors { get; set; }
        public float[] freeBox { get; set; }
        public RealPropertyData realProperty { get; set; }
        public float[] lightSwitch { get; set; }
        public float[] npcArea { get; set; }
        public List<float[]> npcSpots { get; set; }
        public string freeMat { get; set; }
        public bool glassWindows { get; set; }
        public float windowsMaxY { get; set; }
        public bool ownerOnly { get; set; }
        public string[] copyLive { get; set; }
        public string cloneWhole { get; set; }
        public string[] cloneSkip { get; set; }
    }

    public class BuildingsFile
    {
        /// <summary>
        /// Stays null when unset, which is a different state from an empty list.
        /// </summary>
        public List<BuildingData> buildings { get; set; }
    }
}
