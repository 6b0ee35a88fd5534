/*
 * Two control styles with display descriptions; Count equals two.
 */
namespace Sollevia {
	public enum ControlStyle {
		[Description( "Classic" )]	            Classic = 0,
		[Description( "Chasecam" )]	            Chasecam,

		Count
	};
}
