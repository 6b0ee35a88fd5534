namespace Sollevia
{
    class CaptureEnemyFlagAction : Action
    {
        /// <summary>
        /// Planner rule: usable once the bot holds the enemy flag, and results in capturing it.
        /// </summary>
        public CaptureEnemyFlagAction()
        {
            effects[(int)AIStateKey.EnemyFlagCaptured] = true;
            preconditions[(int)AIStateKey.HasEnemyFlag] = true;
        }

        public override void ActivateAction(BotComponent botComponent)
        {
            // Heads for the bot's own flag home, where the carried flag is scored.
            botComponent.FindPathToMovingPosition(botComponent.FriendlyFlagHomePosition);
            botComponent.FollowPath(botComponent.FriendlyFlagHomePosition);
        }

        public override string ToString()
        {
            return "Capture Enemy Flag";
        }
    }
}
