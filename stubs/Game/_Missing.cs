// Stand-in for game types that neither game author's list names.
// A reference to a prefab (REPOLib hands these out; the valuable director's cosmetic setups hold one).
public partial class PrefabRef { }
