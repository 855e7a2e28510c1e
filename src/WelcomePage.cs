/*
 * Places questions into slots in random order, then steps through them on demand. Start moves one
 * randomly picked RadioButtons object from the pool into each container. It then lays out the grid
 * and points each container's slide tweens at its new position. nextQuestion slides the current
 * container out, disables its colliders and animates its dot, then slides the next one in. On the
 * last question it loads a scene and notifies LoginManager instead. _currentQuestion, starting at
 * 0, is the index shared by both methods.
 */
using UnityEngine;
using System.Collections.Generic;

public class WelcomePage : MonoBehaviour
{
	public GameObject[] _buttonContainers;
	public GameObject _questionsPool;
	
	public UIWidget _continueButton;
	public UIGrid _questionsGrid;
	
	public UIWidget _dotsWidget;
	
	private int _currentQuestion;
	
	// Use this for initialization
	void Start ()
	{
		_currentQuestion = 0;
		
		// The pool needs at least as many RadioButtons as there are containers. Each pick is
		// removed from the list, so no button lands in two containers.
		List<RadioButtons> allRadioButtons = new List<RadioButtons>(_questionsPool.GetComponentsInChildren<RadioButtons>(true));
		foreach(GameObject buttonContainer in _buttonContainers)
		{
			// get a random button
			int index = Random.Range(0, allRadioButtons.Count);
			RadioButtons randomButton = allRadioButtons[index];
			allRadioButtons.RemoveAt(index);
			
			// reparent button and set local pos to 0
			randomButton.transform.parent = buttonContainer.transform;
			// Resetting local position and scale puts the button at its new container's origin,
			// whatever transform it had before.
			randomButton.transform.localPosition = Vector3.zero;
			randomButton.transform.localScale = Vector3.one;
		}
		
		// it's necessary to recalculate the grid positions for the new NGUI button elements
		_questionsGrid.Reposition();
		
		// it's necessary to repostion tweens for the new NGUI button elements
		foreach(GameObject buttonContainer in _buttonContainers)
		{
			TweenPosition[] tweenPositions = buttonContainer.GetComponents<TweenPosition>();
			foreach(TweenPosition tp in tweenPositions)
			{
				// Group 1 slides in from 600 units right, and group 2 slides out 600 units left.
				// For a container at (0,50,0), the in-tween runs from (600,50,0) to (0,50,0).
				if(tp.tweenGroup == 1)
				{
					// tween in psoition
					tp.to = buttonContainer.transform.localPosition;
					tp.from = buttonContainer.transform.localPosition + new Vector3(600f, 0f, 0f);
				}
				else if(tp.tweenGroup == 2)
				{
					// tween out position
					tp.to = buttonContainer.transform.localPosition + new Vector3(-600f, 0f, 0f);
					tp.from = buttonContainer.transform.localPosition;
				}
			}
		}
		
		// animate the initial circles
		TweenAlpha[] tweenAlphas = _dotsWidget.GetComponentsInChildren<TweenAlpha>();
		foreach(TweenAlpha ta in tweenAlphas)
		{
			// Dot0 is reset to its start, while every other dot is set to its end and played
			// forward.
			if(ta.gameObject.name == "Dot0")
			{
				ta.GetComponent<TweenAlpha>().ResetToBeginning();
			}
			else
			{
				ta.GetComponent<TweenAlpha>().tweenFactor = 1f;
				ta.GetComponent<TweenAlpha>().PlayForward();
			}
		}
	}
	
	public void nextQuestion()
	{
		foreach(GameObject buttonContainer in _buttonContainers)
		{
			// Containers are found by name matching the index as text, for example "2" for
			// question 2, not by their place in the array.
			if(buttonContainer.name == string.Empty + _currentQuestion)
			{
				// tween out to left
				TweenPosition[] tweenPositions = buttonContainer.GetComponents<TweenPosition>();
				foreach(TweenPosition tp in tweenPositions)
				{
					if(tp.tweenGroup == 2)
					{
						// Unlike Start, the out-tween here targets an absolute x of -600 and keeps
						// the current y and z.
						tp.to = new Vector3(-600f, buttonContainer.transform.localPosition.y, buttonContainer.transform.localPosition.z);
						tp.from = buttonContainer.transform.localPosition;
						tp.ResetToBeginning();
						tp.PlayForward();
					}
				}
				
				// disable the collider to prevent more clicks
				Collider[] colliders = buttonContainer.GetComponentsInChildren<Collider>();
				foreach(Collider col in colliders)
				{
					col.enabled = false;
				}
			}
		}
		
		TweenAlpha[] tweenAlphas = _dotsWidget.GetComponentsInChildren<TweenAlpha>();
		foreach(TweenAlpha ta in tweenAlphas)
		{
			if(ta.gameObject.name == "Dot" + _currentQuestion)
			{
				ta.ResetToBeginning();
				ta.PlayForward();
			}
		}
		
		// With 3 containers and index 2, 2+1<3 is false, so the else branch finishes the
		// questionnaire.
		if(_currentQuestion + 1 < _buttonContainers.Length)
		{
			// display the next question
			_currentQuestion++;
			
			foreach(GameObject buttonContainer in _buttonContainers)
			{
				if(buttonContainer.name == string.Empty + _currentQuestion)
				{
					TweenPosition[] tweenPositions = buttonContainer.GetComponents<TweenPosition>();
					foreach(TweenPosition tp in tweenPositions)
					{
						if(tp.tweenGroup == 1)
						{
							tp.ResetToBeginning();
							tp.PlayForward();
						}
					}
					buttonContainer.GetComponent<TweenAlpha>().ResetToBeginning();
					buttonContainer.GetComponent<TweenAlpha>().PlayForward();
				}
			}
			
			foreach(TweenAlpha ta in tweenAlphas)
			{
				if(ta.gameObject.name == "Dot" + _currentQuestion)
				{
				    ta.PlayReverse();
				}
			}
		}
		else
		{
			_continueButton.GetComponentInChildren<OpenScene>().LoadLevel();
			GameObject.FindObjectOfType<LoginManager>().onDailyQuestionnaireComplete();
		}
	}
	
	public void OnContinueClick()
	{
		// While still on the first question, Continue finishes at once instead of advancing.
		if(_currentQuestion == 0)
		{
			_continueButton.GetComponentInChildren<OpenScene>().LoadLevel();
			GameObject.FindObjectOfType<LoginManager>().onDailyQuestionnaireComplete();
		}
		else
		{
			nextQuestion();
		}
	}
}
