/*
 * Base class for training panels that turns button clicks into optional callbacks. Each click
 * handler invokes its delegate only when one has been assigned. The handlers are virtual, so
 * subclasses can act first and then forward to the base method.
 */
using UnityEngine;

public class DailyTrainingContents : MonoBehaviour 
{
	public delegate void Callback();
	public Callback onStartTraining;
	public Callback onPlayMoreGames;
	public Callback onViewResults;
	public Callback onShowPerformance;
	public Callback onSubscribe;

	public UIWidget _trainingStarContainer;

	public UILabel _startButtonLabel;

	public UILabel _contentText;

    /// <summary>
    /// An override should call the base method so that any assigned callback still runs.
    /// </summary>
    public virtual void onStartTrainingClicked()
    {
        if (onStartTraining != null) onStartTraining();
    }

    public virtual void onPlayMoreGamesClicked()
    {
        if (onPlayMoreGames != null) onPlayMoreGames();
    }

    public virtual void onViewResultsClicked()
    {
        if (onViewResults != null) onViewResults();
    }

    public virtual void onShowPerformanceClicked()
    {
        if (onShowPerformance != null) onShowPerformance();
    }

    public virtual void onSubscribeClicked()
    {
        if (onSubscribe != null) onSubscribe();
    }
}
