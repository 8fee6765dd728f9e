/*
 * Declares a class whose only member is a parameterless constructor that does nothing.
 */
namespace Debugger.Interfaces.BreakPoints {
	public class BreakPointsManager {
		public BreakPointsManager() {
		}
	}
}
