/*
 * Weapon auto-switch settings, each tagged with a display description; Count equals four.
 */
namespace Sollevia {
	public enum AutoSwitchType {
		[Description( "Never" )]	        None,
		[Description( "On First Pickup" )]	FirstPickup,
		[Description( "If More Powerful" )]	MorePowerful,		
		[Description( "Always" )]	        Always,

		Count
	};
}
