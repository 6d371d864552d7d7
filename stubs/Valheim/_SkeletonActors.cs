// Stand-in for the game (Valheim): skeleton types, filled in by their owners.
public partial class ZPackage { }
