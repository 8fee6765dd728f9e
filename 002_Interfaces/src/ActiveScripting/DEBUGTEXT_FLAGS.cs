using System;

namespace Debugger.Interfaces.ActiveScripting {
	/// <summary>
	/// Flags for defining nature of a debug text node.
	/// </summary>
	[Flags]
	public enum DEBUGTEXT_FLAGS {
		/// <summary>
		/// Values are distinct bits, so flags combine with bitwise OR.
		/// </summary>
		DEBUG_TEXT_ISEXPRESSION = 1,
		DEBUG_TEXT_RETURNVALUE = 2,
		DEBUG_TEXT_NOSIDEEFFECTS = 4,
		DEBUG_TEXT_ALLOWBREAKPOINTS = 8,
		DEBUG_TEXT_ALLOWERRORREPORT = 0x10,
		DEBUG_TEXT_EVALUATETOCODECONTEXT = 0x20
	}
}
