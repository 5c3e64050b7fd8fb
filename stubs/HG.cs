// Stand-in for the game's HG helper library.
// A namespace that src names only in a using line holds one empty NamespaceOnly class, so that it exists.
namespace HG { static class NamespaceOnly {} } namespace HG.BlendableTypes { static class NamespaceOnly {} }
