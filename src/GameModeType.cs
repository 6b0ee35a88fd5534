/*
 * Four game modes with display descriptions; Count equals four.
 */
namespace Sollevia {
	public enum GameModeType {
		[Description( "Deathmatch" )]	        DeathMatch = 0,
		[Description( "Team Deathmatch" )]	    TeamDeathMatch,
		[Description( "Capture the Flag" )]	    CaptureTheFlag,
		[Description( "Tutorial" )]			    Tutorial,

		Count
	};
}
