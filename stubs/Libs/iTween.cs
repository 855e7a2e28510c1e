// Replacement for the iTween animation library, written from the scripts' calls (MoveTo with a
// world position and a time, Stop). A tween is an iTween component on the target that moves it
// on the engine's simulated clock in Update, easing out (exponential) like iTween's default, lands
// exactly on the end position and then removes itself.
using UnityEngine;

public class iTween : MonoBehaviour
{
    Vector3 _from;
    Vector3 _to;
    float _time;
    float _elapsed;
    bool _started;
    bool _stopped;

    // Moves target to the world position over time seconds; a move already running on it is replaced.
    public static void MoveTo(GameObject target, Vector3 position, float time)
    {
        Stop(target);
        var tween = target.AddComponent<iTween>();
        tween._to = position;
        tween._time = time;
    }

    // Ends every tween on target where it is.
    public static void Stop(GameObject target)
    {
        foreach (var tween in target.GetComponents<iTween>())
        {
            tween._stopped = true;
            Destroy(tween);
        }
    }

    void Update()
    {
        if (_stopped)
            return;
        if (!_started)
        {
            // The start is read when the tween first runs, as iTween does.
            _from = transform.position;
            _started = true;
        }
        _elapsed += Time.deltaTime;
        if (_time <= 0f || _elapsed >= _time)
        {
            transform.position = _to;
            _stopped = true;
            Destroy(this);
            return;
        }
        float t = _elapsed / _time;
        float eased = 1f - Mathf.Pow(2f, -10f * t);
        transform.position = _from + (_to - _from) * eased;
    }
}
