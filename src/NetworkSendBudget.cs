/*
 * Rewrites SendZDOs' IL so both 10240 loads become calls to a budget getter, but only if the code
 * around them matches the expected shape. Nops are ignored for matching, and exactly two ldc.i4
 * 10240 loads must exist. The check and subtraction must use the same local, and exactly one
 * GetSendQueueSize call must come before the first constant. Nothing is changed until every
 * condition holds, so a false return leaves the IL intact.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace quadeto;

/// <summary>Replaces only ZDOMan.SendZDOs' exact native 10 KB budget constants.</summary>
internal static class NetworkSendBudget
{
	internal const int VanillaBytes = 10 * 1024;

	internal static bool TryRewrite(IList<CodeInstruction> instructions, MethodInfo getBudget)
	{
		// Dropping Nops makes the neighbour checks compare adjacent meaningful opcodes. The
		// filtered list still holds the caller's instruction objects, so edits reach them.
		List<CodeInstruction> code = instructions.Where(i => i.opcode != OpCodes.Nop).ToList();
		// Indices refer to the filtered list. 10240 cannot fit ldc.i4.s, so only the long form
		// needs matching.
		int[] constants = Enumerable.Range(0, code.Count).Where(i => code[i].opcode == OpCodes.Ldc_I4 &&
			object.Equals(code[i].operand, VanillaBytes)).ToArray();
		// Any count other than two means the layout is unknown.
		if (getBudget == null || constants.Length != 2) return false;

		int firstBudgetCheck = constants[0];
		int decrementBudgetCheck = constants[1];
		// Native sequence: local budget, 10240, ble loop exit. Later:
		// 10240, local budget, sub. Do not replace either fragment independently.
		if (firstBudgetCheck < 1 || firstBudgetCheck + 1 >= code.Count ||
			decrementBudgetCheck + 2 >= code.Count) return false;
		// The later subtraction must reload this exact local (same opcode and operand), and the
		// first constant must be followed by ble or ble.s.
		CodeInstruction local = code[firstBudgetCheck - 1];
		if (!local.IsLdloc() || (code[firstBudgetCheck + 1].opcode != OpCodes.Ble &&
			code[firstBudgetCheck + 1].opcode != OpCodes.Ble_S) ||
			code[decrementBudgetCheck + 1].opcode != local.opcode ||
			!object.Equals(code[decrementBudgetCheck + 1].operand, local.operand) ||
			code[decrementBudgetCheck + 2].opcode != OpCodes.Sub) return false;

		// Preserve native socket-buffer measurement; only patch after its explicit call.
		bool readsSocketQueue = code.Take(firstBudgetCheck).Count(i => i.operand is MethodInfo method &&
			method.DeclaringType?.Name == "ISocket" && method.Name == "GetSendQueueSize" &&
			method.ReturnType == typeof(int) && method.GetParameters().Length == 0) == 1;
		// Requires exactly one matching ISocket call before the first check.
		if (!readsSocketQueue) return false;

		foreach (int constant in constants)
		{
			// A static parameterless int call pushes one int, just like ldc.i4, so the stack shape
			// stays the same.
			code[constant].opcode = OpCodes.Call;
			code[constant].operand = getBudget;
		}
		return true;
	}
}
