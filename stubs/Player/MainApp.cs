// Stand-in for the game proper, which the start-up code hands over to with AddComponent("MainApp"):
// it says that the game started and ends the update state, which closes the loading view.
using UnityEngine;

public class MainApp : MonoBehaviour
{
    void Start()
    {
        Debug.Log("MainApp: game started");
        Resource.UpdateStateMVo state = Resource.UpdateProcessView.GetUpdateState();
        if (state != null)
        {
            state.m_updateState = Resource.UpdateState.End;
        }
    }
}
