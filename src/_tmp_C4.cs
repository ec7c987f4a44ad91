// TEMPORARY scaffolding for helper C4: delete each line as the real type is declared, then delete this file.
namespace WelroRel { public partial class Core {
public class Drink {}
public class PointData {}
public class SimSeg {}
public class SitePoint {}
}}
