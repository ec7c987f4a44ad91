// TEMPORARY scaffolding for helper C3: delete each line as the real type is declared, then delete this file.
namespace WelroRel { public partial class Core {
public class DoorDraw {}
public class DoorUnit {}
public class FreeDoorData {}
public class ObjMat {}
public class ObjParsed {}
public class RealPropertyData {}
}}
