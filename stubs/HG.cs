// Stand-in for the game's HG helper library.
namespace HG { class Zz{} } namespace HG.BlendableTypes { class Zz{} }
