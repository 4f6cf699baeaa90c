// Stand-in assembly setting: the JIT neither optimises nor inlines stand-in code. The plug-in patches small game methods
// (ZNetView.InvokeRPC, ItemData.GetBlockPower, Skills.RaiseSkill, Character.RPC_Stagger, WearNTear.OnPlaced, ...) that
// the JIT would otherwise inline into their stand-in callers, where a Harmony patch never runs. The compiler still emits
// the optimised IL (Stubs.csproj) that the plug-in's transpilers read.
using System.Diagnostics;

[assembly: Debuggable(DebuggableAttribute.DebuggingModes.Default | DebuggableAttribute.DebuggingModes.DisableOptimizations)]
