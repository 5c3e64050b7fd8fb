using EntityStates;

namespace JiraiyaMod
{
    /// <summary>
    /// The Body machine's main state. It moves like the stock one, but Jump held on a wall belongs
    /// to WallRun, and a native jump shows its pose at once: Visual only replays jumps it sees on
    /// copies without authority.
    /// </summary>
    public sealed class JiraiyaMain : GenericCharacterMain
    {
        WallRun wall;

        public override void OnEnter() { base.OnEnter(); wall = GetComponent<WallRun>(); }

        public override void ProcessJump()
        {
            if (wall && wall.Running) return;
            int before = characterMotor ? characterMotor.jumpCount : 0;
            base.ProcessJump();
            if (characterMotor && characterMotor.jumpCount > before) Visual.Find(characterBody)?.NativeJump(characterMotor.jumpCount);
        }
    }
}
