// Stand-in for the FXMaker effect library: the effect base class and the manager calls the client makes.
using UnityEngine;

public class NcEffectBehaviour : MonoBehaviour
{
	public virtual void OnUpdateEffectSpeed(float fSpeedRate, bool bRuntime)
	{
	}

	public virtual void OnSetActiveRecursively(bool bActive)
	{
	}
}

public class NsEffectManager
{
	// Applies a speed rate at run time to every effect in the target's hierarchy.
	public static void AdjustSpeedRuntime(GameObject target, float fSpeedRate)
	{
		if (target == null)
		{
			return;
		}
		foreach (NcEffectBehaviour effect in target.GetComponentsInChildren<NcEffectBehaviour>(true))
		{
			effect.OnUpdateEffectSpeed(fSpeedRate, true);
		}
	}

	// Tells every effect in the target's hierarchy, then activates or deactivates the target.
	public static void SetActiveRecursively(GameObject target, bool bActive)
	{
		foreach (NcEffectBehaviour effect in target.GetComponentsInChildren<NcEffectBehaviour>(true))
		{
			effect.OnSetActiveRecursively(bActive);
		}
		target.SetActive(bActive);
	}
}
