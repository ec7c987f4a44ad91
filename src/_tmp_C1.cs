// TEMPORARY scaffolding for helper C1: delete each line as the real type is declared, then delete this file.
namespace WelroRel { public partial class Core {
public class ApplyJob {}
public class BuildingEdits {}
public class ClipBox {}
public class DoorGap {}
public class EditsFile {}
public class HiddenData {}
public class HiddenRec {}
public class MeshData {}
}}
