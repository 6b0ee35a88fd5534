/*
 * Four bot skill levels with display descriptions; Count equals four.
 */
namespace Sollevia {
	public enum BotSkill {
		[Description( "Easy" )]		Easy = 0,
		[Description( "Medium" )]	Medium,
		[Description( "Hard" )]		Hard,
		[Description( "God Like" )]	GodLike,

		Count
	};
}
