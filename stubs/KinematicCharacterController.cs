// Stand-in for the game's KinematicCharacterController: the motor base the character motor builds
// on and the kinematic motor it moves through (placing the body, forcing it off the ground).
using UnityEngine;

namespace KinematicCharacterController {
  public abstract class BaseCharacterController : MonoBehaviour {
    KinematicCharacterMotor motor;
    // The game requires the kinematic motor beside the controller; it is added when missing.
    public KinematicCharacterMotor Motor => motor ? motor : motor = GetComponent<KinematicCharacterMotor>() ?? gameObject.AddComponent<KinematicCharacterMotor>();
  }
  public class KinematicCharacterMotor : MonoBehaviour {
    internal float ungroundUntil = -1f;
    public void SetPosition(Vector3 position, bool bypassInterpolation = true) { transform.position = position; }
    public void ForceUnground(float time = .1f) { ungroundUntil = Time.fixedTime + time; }
  }
}
