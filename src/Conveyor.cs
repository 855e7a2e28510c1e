/*
 * Runs one track: it loads a spline from a resource file, moves its tread pieces along it, and
 * spawns bags through BagSnag at a rate tied to its speed and bag density. Bags read secondsToEnd
 * and GetPoint to move themselves. Activation fades the track in and sets its speed, while
 * deactivation fades it out and, once the fade ends, destroys its bags and disables the object.
 */
using UnityEngine;
using System.Collections;

public class Conveyor : MonoBehaviour {
    public string       _splineFile;
    public GoSpline     _spline;
    public Tread[]      _treads;
    private UISprite    _path;

    private float       _delayBetweenBags;
    private float       _timeToSpawnBag;

    private float       _secondsForBagsToEnd;

    public GameObject   _missedBagTarget;
    private float       _deactivateTime;

    /// <summary>
    /// Reports 0 while a fade-out is pending, which makes every bag on this track stop moving.
    /// Fractional seconds are truncated.
    /// </summary>
    public int secondsToEnd
    {
        get
        {
            if (_deactivateTime > 0)
            {
                return 0;
            }

            return (int)_secondsForBagsToEnd;
        }
    }

    /// <summary>
    /// Searches the scene on each access.
    /// </summary>
    public BagSnag bagSnag
    {
        get
        {
            return FindObjectOfType<BagSnag>();
        }
    }

    public Vector3 GetPoint(float t)
    {
        return _spline.getPointOnPath(t);
    }

    public void Stop()
    {
        _secondsForBagsToEnd = 0;
    }

    private void Start()
    {
        // load the spline via code rather than via components
        // because it's a pain in the butt to setup loads of splines

        byte[]      bytes;
        // The spline is read from the TextAsset at Resources path "bagSnag/" plus _splineFile.
        TextAsset   asset = Resources.Load("bagSnag/" + _splineFile, typeof(TextAsset)) as TextAsset;
        bytes = asset.bytes;

        _spline = new GoSpline(GoSpline.bytesToVector3List(bytes), false);
        _spline.buildPath();

        UISprite[]      sprites = GetComponentsInChildren<UISprite>();

        _path = sprites[0];
        
        // setup the treads to start at different positions along the path
        float       offset = 1 / (float)_treads.GetLength(0);
        float       target = 0;
        foreach (Tread tread in _treads)
        {
            tread.Init(target);
            target += offset;
        }

        _secondsForBagsToEnd = 0;
        _deactivateTime = 0;

        // The track starts hidden and fully transparent until OnActivate.
        gameObject.SetActive(false);

        TweenAlpha.Begin(gameObject, 0, 0);
    }

    public void BagHitTrackEnd(Bag bag)
    {
        bagSnag.OnBagHitTrackEnd(bag);
    }

    public void ClearBags()
    {
        Bag[]       bags = GetComponentsInChildren<Bag>();
        foreach (Bag bag in bags)
        {
            bag.OnDestroy();
        }
    }

    private IEnumerator Accelerate()
    {
        float       time = 0;
        float       factor = 0.01f;
        float       startSpeed = _secondsForBagsToEnd;
        while (time < 1)
        {
            // The expression reduces to 1 / factor: 100 on the first frame, then 1 / elapsed time,
            // so the track time falls toward 1 second as a second passes.
            _secondsForBagsToEnd = startSpeed / (startSpeed * factor);

            time += Time.deltaTime;
            factor = time;

            yield return 0;
        }
    }

    private IEnumerator Decelerate(float target)
    {
        float       time = 0;
        while (time < 0.8f)
        {
            // Moves the track time linearly from 1 second to the target over 0.8 s.
            _secondsForBagsToEnd = (time / 0.8f * (target - 1)) + 1;
            time += Time.deltaTime;
            yield return 0;
        }
    }

    private IEnumerator SetSpeed(float target)
    {
        _secondsForBagsToEnd = target - 1 + 1;
        yield return 0;
    }

    public void ChangeSpeed(float target)
    {
        StartCoroutine(SetSpeed(target));
    }

    public void SpeedUp()
    {
        // Pushing both spawn values to float.MaxValue stops new bags while the track speeds up.
        _delayBetweenBags = float.MaxValue;
        _timeToSpawnBag = float.MaxValue;

        StartCoroutine(Accelerate());
    }

    public void SlowDown(float target)
    {
        StartCoroutine(Decelerate(target));
    }

    public void OnActivate(int secondsToEnd, int bagsAtOnce)
    {
        if (!gameObject.activeSelf)
        {
            // Only a fresh activation schedules the first bag 1 s ahead, and a track that is
            // already active keeps its spawn timing.
            _timeToSpawnBag = Time.time + 1.0f;
        }

        gameObject.SetActive(true);
        _deactivateTime = 0;

        _secondsForBagsToEnd = secondsToEnd;
        // The spawn gap is the track time divided by the bag density: 10 s and 5 bags give a bag
        // every 2 s, so about 5 bags are on the track at once.
        _delayBetweenBags = (1f / bagsAtOnce) * secondsToEnd;

        TweenAlpha.Begin(gameObject, kFadeTime, 1);
    }

    public void OnDeactivate()
    {
        if (!gameObject.activeSelf)
        {
            return;
        }

        TweenAlpha.Begin(gameObject, kFadeTime, 0);
        // Update finishes the deactivation after the fade, and secondsToEnd reports 0 in the
        // meantime.
        _deactivateTime = Time.time + kFadeTime;
    }

    private void Update()
    {
        // Spawning happens only while the track has a positive time, so a stopped track spawns
        // nothing.
        if (_secondsForBagsToEnd > 0)
        {
            if (Time.time >= _timeToSpawnBag)
            {
                Bag     bag = bagSnag.CreateBag(this);
                if (bag != null)
                {
                    // only reset the clock if the bag was actually added
                    _timeToSpawnBag = Time.time + _delayBetweenBags;
                }
            }
        }

        if (_deactivateTime > 0 && Time.time >= _deactivateTime)
        {
            _deactivateTime = 0;
            ClearBags();
            gameObject.SetActive(false);
        }
    }

    private const float kFadeTime = 0.25f;
}
