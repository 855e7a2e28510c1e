/*
 * Plays a timed fitness-results sequence once this panel's own fade-in finishes. DisplayResults
 * snapshots today's completed games, and WaitThenDisplayResults fills one game panel per game and
 * staggers ShowGame over them. It then fades in a bottom bar whose click fades the results out and
 * starts CycleTextThenContinue. That coroutine slides in the result tabs, runs AnimateSprite on
 * each in turn, saves user flags and sends subscribers to a panel and everyone else to the upsell
 * page. The tab coroutines share the _animating flag with AnimatePeriods, so the "thinking" dots
 * rely on each tab finishing before the next one starts.
 */
using System.Collections;
using UnityEngine;
using System.Linq;

public class FitnessResultsPanel : MonoBehaviour {

    public TweenAlpha resultsTween;
    public TweenAlpha calculatingTween;
    public TweenAlpha bottomTween;
    public GameObject dotContainer;
    public Panel subscriberTransition;
    public DailyTraining dailyTraining;
    public NextTrainingDay _nextTrainingDayDialog;
    public GameObject[] games;
    public GameObject[] resultTabs;

    private TweenAlpha _panelTween;

    /// <summary>
    /// Copied from today's completed games when DisplayResults runs; entry i is shown in games[i],
    /// so games needs at least as many entries.
    /// </summary>
    private string[] _gamesCompleted;

    /// <summary>
    /// Current frame numbers of the tab sprites. The checklist runs 1 up to its count once, while
    /// the beaker and cog wrap back to 1 after their counts.
    /// </summary>
    private int _checklistSpriteIndex = 1;
    private int _beakerSpriteIndex = 1;
    private int _cogSpriteIndex = 1;
    private int _checklistSpriteCount = 4;
    private int _beakerSpriteCount = 3;
    private int _cogSpriteCount = 4;

    private System.Collections.Generic.List<TweenAlpha> _dotAlphaTweens;

    private PanelManager _panelManager;

    /// <summary>
    /// One flag for every AnimatePeriods loop. Any tab that finishes clears it, which stops
    /// whichever dots loop is running.
    /// </summary>
    private bool _animating;

    // Use this for initialization
    void Start () {
        _panelManager = FindObjectOfType(typeof(PanelManager)) as PanelManager;
        _panelTween = GetComponent<TweenAlpha>();
        _panelTween.AddOnFinished(new EventDelegate(DisplayResults));
        // Marks the delegate just added as one-shot, so DisplayResults runs only after the first
        // fade-in of this panel and not on later plays of the same tween.
        _panelTween.onFinished[_panelTween.onFinished.Count - 1].oneShot = true;
        
        //turn off alpha for all the bottom stuff
        bottomTween.GetComponent<UIWidget>().alpha = 0.0f;
        calculatingTween.GetComponent<UIWidget>().alpha = 0.0f;
        resultsTween.GetComponent<UIWidget>().alpha = 0.0f;

        //get all the dots and CustomTwean em
        GameObject[] dots = dotContainer.GetComponentsInChildren<TweenAlpha>().Select(tween => tween.gameObject).OrderByDescending(dot => dot.transform.localEulerAngles.z).ToArray();
        _dotAlphaTweens = new System.Collections.Generic.List<TweenAlpha>();
        for (int i = 0; i < dots.Length; ++i)
        {
            GameObject dot = dots[i];
            dot.GetComponent<UIWidget>().alpha = 0.0f;
            TweenAlpha tween = dot.GetComponent<TweenAlpha>();
            tween.from = 0.0f;
            tween.to = 1.0f;
            tween.duration = 0.65f;
            tween.style = UITweener.Style.PingPong;
            // Spreads start times across one full ping-pong cycle (2 × 0.65 = 1.3 s). With 10
            // dots, dot 5 waits 1.3 × 0.5 = 0.65 s, giving a chasing effect.
            tween.delay = tween.duration * 2.0f * ((float)i / dots.Length);
            _dotAlphaTweens.Add(tween);
        }

        _animating = false;
    }
	
    void DisplayResults()
    {
        // Taken as an array so the loop and the indexes into games work on a fixed list.
        _gamesCompleted = UserDataManager.instance.todaysCompletedGames.ToArray();

        StartCoroutine(WaitThenDisplayResults());
    }
    
    /// <summary>
    /// Runs one game panel's reveal after initialDelay. The panel slides in, the backdrop stretches
    /// open, the text and pie fade in, and then the percentile counts up.
    /// </summary>
    IEnumerator ShowGame(GameObject gamePanel, string gameName, float initialDelay)
    {
        yield return new WaitForSeconds(initialDelay);

        UIWidget game = gamePanel.GetComponent<UIWidget>();

        //tween in this panel's position
        float positionTweenDuration = 0.75f;
        TweenPosition positionTween = gamePanel.GetComponent<TweenPosition>();
        // Starts the slide one panel-width to the left of the resting position, so the panel moves
        // in from the left onto its place.
        positionTween.from = new Vector3(gamePanel.transform.localPosition.x - game.width, gamePanel.transform.localPosition.y, 0);
        positionTween.to = gamePanel.transform.localPosition;
        positionTween.duration = positionTweenDuration;
        positionTween.ignoreTimeScale = true;
        positionTween.PlayForward();
        gamePanel.GetComponent<UIWidget>().alpha = 1.0f;

        UISprite[] sprites = gamePanel.GetComponentsInChildren<UISprite>();
        // Single throws unless exactly one child sprite has this name; the same holds for every
        // named lookup below.
        UISprite backDrop = sprites.Single(sprite => sprite.name == "dropBack");
        backDrop.alpha = 0.0f;

        yield return new WaitForSeconds(0.65f);

        //tween in the backdrop
        TweenScale scaleTween = backDrop.GetComponent<TweenScale>();
        scaleTween.from = new Vector3(1.0f, 0.2f, 1.0f);
        scaleTween.to = new Vector3(1.0f, 1.0f, 1.0f);
        scaleTween.duration = 0.25f;
        scaleTween.ignoreTimeScale = true;
        scaleTween.PlayForward();
        backDrop.alpha = 1.0f;

        yield return new WaitForSeconds(scaleTween.duration + 0.25f);

        //show the performance text and tween from 0% to their percentile
        UILabel performanceText = gamePanel.GetComponentsInChildren<UILabel>().Single(label => label.name == "performanceText");
        DomainCategory category = UserDataManager.instance.gameData[gameName].primaryDomain;
        // Uses the first entry of recentScores as this game's score; zero chooses the zero-score
        // text and skips the pie count-up.
        int score = UserDataManager.instance.gameData[gameName].user.recentScores()[0].score;
        string domainName = Localization.Get(category.ToString());
        string localizedString;
        if (score != 0)
        {
            localizedString = Localization.Get("MainMenu_FitnessResultsBlurb");
            // The blurb starts at 0 percent; the loop further down rewrites it as the value
            // climbs.
            performanceText.text = string.Format(localizedString, 0.0f, domainName);
        }
        else
        {
            // The zero-score text gets a fixed label width and only the domain name as its
            // argument.
            performanceText.width = 185;
            localizedString = Localization.Get("MainMenu_FitnessResultsZeroScore");
            performanceText.text = string.Format(localizedString, domainName);
        }
        performanceText.GetComponent<TweenAlpha>().enabled = true;
        performanceText.GetComponent<TweenAlpha>().PlayForward();

        TweenAlpha pieChartTween = gamePanel.GetComponentsInChildren<TweenAlpha>().Single(tween => tween.name == "percentile");
        pieChartTween.enabled = true;
        pieChartTween.PlayForward();

        yield return new WaitForSeconds(0.25f);

        if (score != 0)
        {
            //get the actual percentile
            UISprite pieFill = sprites.Single(sprite => sprite.name == "pie fill");
            float percentile = UserDataManager.instance.gameData[gameName].demographicsDayOne[UserDataManager.instance.demographics.yearsOld].calculatePercentile(score);
            float displayedPercentile = 0.0f;
            // Grows by 0.75 per second of frame time, so a percentile of 0.6 takes about 0.8 s to
            // reach; the text shows the value × 100 as a percentage.
            while (displayedPercentile < percentile)
            {
                displayedPercentile += (Time.deltaTime * 0.75f);
                performanceText.text = string.Format(localizedString, displayedPercentile * 100, domainName);
                pieFill.fillAmount = displayedPercentile;
                yield return 0;
            }
            // The last frame usually overshoots, so the text and fill are snapped to the exact
            // percentile.
            performanceText.text = string.Format(localizedString, percentile * 100, domainName);
            pieFill.fillAmount = percentile;
        }
        
        yield return new WaitForSeconds(0.25f);
    }

    /// <summary>
    /// Runs after the results fade out. It shrinks and moves the calculating head, slides in each
    /// result tab, runs the three tab animations at fixed intervals, then saves state and leaves
    /// the panel.
    /// </summary>
    IEnumerator CycleTextThenContinue()
    {
        yield return new WaitForSeconds(0.25f);

        //animate head tween 
        float headAnimationDuration = 1.0f;
        TweenScale headScaleTween = calculatingTween.GetComponent<TweenScale>();
        TweenPosition headPositionTween = calculatingTween.GetComponent<TweenPosition>();
        headScaleTween.to = new Vector3(0.5f, 0.5f, 0.0f);
        headScaleTween.from = Vector3.one;

        headPositionTween.duration = headAnimationDuration;
        headPositionTween.PlayForward();
        headScaleTween.duration = headAnimationDuration;
        headScaleTween.PlayForward();

        yield return new WaitForSeconds(headAnimationDuration + 0.5f);

        float positionTweenDuration = 0.75f;
        //tween in result button sprites and text
        for (int i = 0; i < resultTabs.Length; i++)
        {
            GameObject resultTab = resultTabs[i];
            TweenPosition positionTween = resultTab.GetComponent<TweenPosition>();
            UISprite sprite = resultTab.GetComponent<UISprite>();
            // Each tab slides in from one sprite-width to its left; tabs come in one after
            // another, 0.75 s apart.
            positionTween.from = new Vector3(resultTab.transform.localPosition.x - sprite.width, resultTab.transform.localPosition.y, 0);
            positionTween.duration = positionTweenDuration;
            positionTween.PlayForward();
            sprite.alpha = 1.0f;

            yield return new WaitForSeconds(positionTweenDuration);
        }

        // Tabs animate at 0, 2.25 and 4.75 s. Each animation ends (1.35, 1.75 and about 1.5 s)
        // before the next starts, which keeps the shared _animating flag meaningful.
        StartCoroutine(AnimateSprite(0));
        yield return new WaitForSeconds(2.25f);
        StartCoroutine(AnimateSprite(1));
        yield return new WaitForSeconds(2.5f);
        StartCoroutine(AnimateSprite(2));
        yield return new WaitForSeconds(2.5f);

        // The flags are saved before either branch, so they persist whichever way the user leaves.
        UserDataManager.instance.upsellDismissedBefore = true;
        UserDataManager.instance.viewingResults = true;
        UserDataManager.instance.saveOfflineData();

        if (UserDataManager.instance.isSubscriber)
        {
            dailyTraining.onDayOneResultsFinished();
            _panelManager.TransitionToPanel(subscriberTransition);
        }
        else
        {
            FindObjectOfType<SubscriptionPage>()._freeContinuePanel = _nextTrainingDayDialog.GetComponent<Panel>();
            // Points the upsell's free-continue option at the next-training-day dialog, then shows
            // the upsell with this GameObject's name.
            FindObjectOfType<SubscriptionPage>().showUpsell(name, true);
        }
    }

    //for groovey "loading" text
    IEnumerator AnimatePeriods(UILabel periods)
    {
        _animating = true;
        int numOfDots = 0;
        // Cycles "", ".", "..", "..." every 0.2 s. The flag is checked only after each wait, so
        // the text set by the caller just before clearing it stays put.
        while (_animating)
        {
            string periodsToAdd = string.Empty;
            for (int i = 0; i < numOfDots; ++i)
            {
                periodsToAdd += ".";
            }
            periods.text = periodsToAdd;
            yield return new WaitForSeconds(0.2f);
            numOfDots = numOfDots >= 3 ? 0 : numOfDots + 1;
        }
    }

    /// <summary>
    /// Animates one result tab by index, then marks it "Complete!". Case 0 toggles a scale tween,
    /// and cases 1 and 2 step sprite frames on a timer.
    /// </summary>
    IEnumerator AnimateSprite(int resultTabIndex)
    {
        float colorTweenDuration = 0.0f;
        float animationDuration = 0.0f;

        StartCoroutine(AnimatePeriods(resultTabs[resultTabIndex].GetComponentsInChildren<UILabel>().Single(label => label.name == "thinking dots")));

        //depending on which tab we're animating in, animate it differently
        switch (resultTabIndex)
        {
            case 0:
                GameObject firstTab = resultTabs[0];
                UISprite sprite = firstTab.GetComponentsInChildren<UISprite>().Single(s => s.name == "sprite");
                TweenScale tweenScale = sprite.GetComponent<TweenScale>();

                //use scale of this sprite to animate it in/out jankityishly
                EventDelegate toggleTween = new EventDelegate(() =>
                {
                    // Each time the tween finishes at its "to" end, the next checklist frame is
                    // swapped in and the scale plays back. At the "from" end it plays forward
                    // again, until the index reaches the count; then the handlers are cleared,
                    // which stops the loop.
                    if (tweenScale.value == tweenScale.to)
                    {
                        // Trims trailing copies of the index's first digit from the sprite name
                        // and appends the next index, e.g. index 1 → strip '1', append 2. This
                        // suits single-digit frame numbers only.
                        char[] lastIndexChar = new char[1] { _checklistSpriteIndex.ToString()[0] };
                        _checklistSpriteIndex++;
                        sprite.spriteName = sprite.spriteName.TrimEnd(lastIndexChar) + _checklistSpriteIndex;
                        tweenScale.PlayReverse();
                    }
                    else
                    {
                        if (_checklistSpriteIndex + 1 > _checklistSpriteCount)
                        {
                            tweenScale.onFinished.Clear();
                            return;
                        }
                        else
                        {
                            tweenScale.PlayForward();
                        }
                    }
                });
                tweenScale.AddOnFinished(toggleTween);

                tweenScale.PlayForward();

                // Completion is shown on a fixed 1.35 s timer, independent of where the scale
                // toggling has got to.
                yield return new WaitForSeconds(1.35f);

                UILabel[] labels = firstTab.GetComponentsInChildren<UILabel>();
                TweenColor colorTween = firstTab.GetComponent<TweenColor>();
                labels.Single(label => label.name == "text").text = "Complete!";
                labels.Single(label => label.name == "thinking dots").text = string.Empty;
                _animating = false;

                // colorTweenDuration is still 0 here, so the colour change is immediate.
                colorTween.duration = colorTweenDuration;
                colorTween.PlayForward();
                break;
            case 1:
                animationDuration = 1.75f;
                UISprite beaker = resultTabs[1].GetComponentsInChildren<UISprite>().Single(s => s.name == "sprite");

                //for some reason the tweens were overriding the sprite updates, make it do the opposite of the first case
                while (animationDuration > 0f)
                {
                    char[] lastIndexChar = new char[1] { _beakerSpriteIndex.ToString()[0] };
                    _beakerSpriteIndex = _beakerSpriteIndex + 1 > _beakerSpriteCount ? 1 : (_beakerSpriteIndex + 1);
                    beaker.spriteName = beaker.spriteName.TrimEnd(lastIndexChar) + _beakerSpriteIndex;
                    yield return new WaitForSeconds(0.125f);
                    animationDuration -= 0.125f;
                }

                UILabel[] labels1 = resultTabs[1].GetComponentsInChildren<UILabel>();
                TweenColor colorTween1 = resultTabs[1].GetComponent<TweenColor>();
                labels1.Single(label => label.name == "text").text = "Complete!";
                labels1.Single(label => label.name == "thinking dots").text = string.Empty;
                _animating = false;

                colorTween1.duration = colorTweenDuration;
                colorTween1.PlayForward();

                beaker.spriteName = "beaker04";
                break;
            case 2:
                animationDuration = 1.50f;
                UISprite cogs = resultTabs[2].GetComponentsInChildren<UISprite>().Single(s => s.name == "sprite");
                // Steps frames every 0.045 s until 1.5 s is used up, about 34 steps, wrapping
                // 1→4→1.
                while (animationDuration > 0f)
                {
                    char[] lastIndexChar = new char[1] { _cogSpriteIndex.ToString()[0] };
                    _cogSpriteIndex = _cogSpriteIndex + 1 > _cogSpriteCount ? 1 : (_cogSpriteIndex + 1);
                    cogs.spriteName = cogs.spriteName.TrimEnd(lastIndexChar) + _cogSpriteIndex;
                    yield return new WaitForSeconds(0.045f);
                    animationDuration -= 0.045f;
                }

                UILabel[] labels2 = resultTabs[2].GetComponentsInChildren<UILabel>();
                TweenColor colorTween2 = resultTabs[2].GetComponent<TweenColor>();
                labels2.Single(label => label.name == "text").text = "Complete!";
                labels2.Single(label => label.name == "thinking dots").text = string.Empty;
                _animating = false;

                colorTween2.duration = colorTweenDuration;
                colorTween2.PlayForward();
                break;
        }

        yield return 0;
    }

    IEnumerator WaitThenDisplayResults()
    {
        yield return new WaitForSeconds(0.25f);

        //tween this panel in
        resultsTween.enabled = true;
        resultsTween.ResetToBeginning();
        resultsTween.PlayForward();

        yield return new WaitForSeconds(0.25f);

        // Panels are filled and their ShowGame coroutines started at once, each delayed by i ×
        // 1.75 s; with three games they start at 0, 1.75 and 3.5 s.
        for (int i = 0; i < _gamesCompleted.Length; ++i)
        {
            string gameName = _gamesCompleted[i];
            GameObject gamePanel = games[i];
            DomainCategory category = UserDataManager.instance.gameData[gameName].primaryDomain;

            string localizedName = gameName;
            string localizedKey = string.Format("{0}", localizedName);

            // Falls back to the name with its first letter upper-cased when the raw name has no
            // localization entry; an empty game name would throw here.
            if (!Localization.Exists(localizedKey))
            {
                localizedName = char.ToUpper(localizedName[0]) + localizedName.Substring(1);
                localizedKey = string.Format("{0}", localizedName);
            }

            //fill it out
            UILabel[] labels = gamePanel.GetComponentsInChildren<UILabel>().ToArray();
            UISprite[] sprites = gamePanel.GetComponentsInChildren<UISprite>().ToArray();
            labels.Single(label => label.name == "title").text = Localization.Get(localizedKey);
            labels.Single(label => label.name == "domain").text = Localization.Get(category.ToString());
            sprites.Single(sprite => sprite.name == "icon").spriteName = gameName;
            sprites.Single(sprite => sprite.name == "domain strip").color = DomainColorizer.domainColors[category];

            UILabel performanceText = labels.Single(label => label.name == "performanceText");
            // Hidden here so ShowGame's alpha tween can reveal it.
            performanceText.alpha = 0f;

            //reset percentile and fill it in based on their score
            sprites.Single(sprite => sprite.name == "pie fill").fillAmount = 0.0f;
            sprites.Single(sprite => sprite.name == "pie").color = DomainColorizer.domainColorsDark[category];
            sprites.Single(sprite => sprite.name == "pie fill").color = DomainColorizer.domainColorsLight[category];

            StartCoroutine(ShowGame(gamePanel, gameName, (float)i * 1.75f));
        }
    
        BoxCollider touchToContinueButton = bottomTween.GetComponentInChildren<BoxCollider>();
        PanelButton customizeButton = bottomTween.GetComponentInChildren<PanelButton>();
        // The continue input stays off until the bottom bar has fully faded in.
        touchToContinueButton.enabled = false;
        customizeButton.enabled = false;

        EventDelegate displayCustomizeButton = new EventDelegate(() =>
        {
            touchToContinueButton.enabled = true;
            customizeButton.enabled = true;
            UIEventTrigger trigger = bottomTween.GetComponentInChildren<UIEventTrigger>();
            EventDelegate tweenOutAndContinue = new EventDelegate(() =>
            {
                EventDelegate hideResults = new EventDelegate(() =>
                {
                    // Starts the ping-pong dot ring, the calculating text and the tab sequence
                    // only once the results have faded out.
                    foreach(TweenAlpha tween in _dotAlphaTweens)
                    {
                        tween.PlayForward();
                    }

                    StartCoroutine(CycleTextThenContinue());

                    calculatingTween.enabled = true;
                    calculatingTween.ResetToBeginning();
                    calculatingTween.PlayForward();
                });
                // One-shot, so later plays of resultsTween don't restart the calculating sequence.
                hideResults.oneShot = true;
                resultsTween.AddOnFinished(hideResults);

                resultsTween.enabled = true;
                resultsTween.PlayReverse();

                bottomTween.PlayReverse();
            });
            tweenOutAndContinue.oneShot = true;
            // One-shot, so a second click can't queue the fade-out and sequence again.
            trigger.onClick.Add(tweenOutAndContinue);
        });

        displayCustomizeButton.oneShot = true;

        // Waits long enough for the staggered panel reveals to get under way before the bottom bar
        // appears.
        yield return new WaitForSeconds(5.5f);

        // Added just before this fade-in, so it runs when the fade-in ends and, being one-shot,
        // never again.
        bottomTween.AddOnFinished(displayCustomizeButton);

        //tween the bottom text
        bottomTween.enabled = true;
        bottomTween.ResetToBeginning();
        bottomTween.PlayForward();
    }
}
