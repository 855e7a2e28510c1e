/*
 * Drives the results page. On start it waits a frame for layout, then refreshes each chart. For
 * charts whose domain was trained today, it prepares the last point to slide in from the previous
 * one and collects those tweens in order. When the centerer settles on the results page, the
 * tweens play one after another, and then the completion callback fires.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class DailyTrainingResultsContents : DailyTrainingContents
{
	public delegate void OnDailyTrainingResultsComplete();
	public OnDailyTrainingResultsComplete onDailyTrainingResultsComplete;

	public UICenterOnChild _childCenterer;

	public UIWidget _resultsPage;
	
	private List<TweenPosition> _resultsLines;

	private IEnumerator _resultsAnimation; 

	public override void onShowPerformanceClicked()
	{
		// Centering first lets the centerer's onFinished handler start the results animation.
		_childCenterer.CenterOn(_resultsPage.transform);
		base.onShowPerformanceClicked();
	}

	void Start()
	{
		_resultsLines = new List<TweenPosition>();

		StartCoroutine(delayedChartUpdate());

		_childCenterer.onFinished += delegate()
		{
			// A non-null _resultsAnimation means a run is already in progress, so centering again
			// does not start a second one.
			if (_childCenterer.centeredObject == _resultsPage.gameObject && _resultsAnimation == null)
			{
				_resultsAnimation = animateResults();
				StartCoroutine(_resultsAnimation);
			}
		};
	}

	IEnumerator delayedChartUpdate()
	{
		// Each yield of 0 waits one frame, giving layout time to settle before the charts are
		// resized and then updated.
		yield return 0;
		// make sure the charts are resized properly before doing whatever
		GetComponentInChildren<PerformanceDomainChartGrid>().resizeCharts();
		
		yield return 0;
		foreach (BrainScoreTrainingChart chart in _resultsPage.GetComponentsInChildren<BrainScoreTrainingChart>())
        {
            chart.updateCharts();
            bool addPointTween = false;
            foreach (string gameId in UserDataManager.instance.todaysCompletedGames)
            {
                // A chart is active if the primary domain of any of today's completed games
                // matches its category.
                addPointTween |= UserDataManager.instance.gameData[gameId].primaryDomain == chart._category;
            }
            ChartPoint[] points = chart.GetComponentsInChildren<ChartPoint>();
            for (int i = 0; i < points.Length; i++)
            {
                UILabel scoreLabel = points[i].GetComponentInChildren<UILabel>();
                if (scoreLabel != null)
                {
                    // Score labels stay only on the first point and the last two: five points keep
                    // labels at indices 0, 3 and 4. Inactive charts hide all of them.
                    scoreLabel.gameObject.SetActive(addPointTween && (i == 0 || i >= points.Length - 2));
                }
            }
            chart.disabled = !addPointTween;
            if (addPointTween && points.Length > 1)
            {
                TweenPosition lastPointTween = points[points.Length - 1].GetComponent<TweenPosition>();
                lastPointTween.from = points[points.Length - 2].transform.localPosition;
                lastPointTween.to = lastPointTween.transform.localPosition;
                lastPointTween.GetComponentInChildren<TweenScale>().ResetToBeginning();
                lastPointTween.ResetToBeginning();
                _resultsLines.Add(lastPointTween);
            }
		}


	}
	
	IEnumerator animateResults()
	{
		yield return 0;
		foreach(TweenPosition tween in _resultsLines)
		{
			tween.PlayForward();
            // Waiting for delay plus duration makes each line start only after the previous one
            // has finished.
            yield return new WaitForSeconds(tween.delay + tween.duration);
		}
		_resultsAnimation = null;

		if (onDailyTrainingResultsComplete != null)
		{
			onDailyTrainingResultsComplete();
		}
	}
}
