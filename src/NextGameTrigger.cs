/*
 * On click, loads the questionnaire scene while a questionnaire is running and the main menu
 * otherwise, through the OpenScene on the same object.
 */
using UnityEngine;

public class NextGameTrigger : MonoBehaviour {

    public string[] _allLevels;

	public void onClick () {
        string nextGame = "mainMenu";
        if (UserDataManager.instance.inQuestionnaire) {
            nextGame = "questionnaire";            
        } 
        
        OpenScene loader = GetComponent<OpenScene>();
        loader._levelToLoad = nextGame;
        loader.LoadLevel();
	}
}
