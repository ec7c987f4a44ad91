// TEMPORARY scaffolding for helper C2: delete each line as the real type is declared, then delete this file.
namespace WelroRel { public partial class Core {
public class CatEntry {}
public class GridRow {}
public class GroupSnap {}
public class Handle {}
public class HoleData {}
public class ObjData {}
public class PlacedRec {}
public enum Tool { Select }
}}
