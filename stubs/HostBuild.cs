// Stand-in build setting: the IL is optimized as the game's is, but the JIT neither optimizes nor
// inlines these methods, so that a patch on a game or library method takes wherever it is called.
using System.Diagnostics;

[assembly: Debuggable(DebuggableAttribute.DebuggingModes.Default | DebuggableAttribute.DebuggingModes.DisableOptimizations)]
