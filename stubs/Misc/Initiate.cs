// Stand-in for the Initiate scene-fade package: Initiate.Fade covers the screen with a colour that fades out,
// loads the scene, fades back in and removes itself.
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Initiate
{
    static InitiateFader _fader;

    /// <summary>Fades to <paramref name="color"/> over <paramref name="time"/> seconds, loads <paramref name="scene"/>,
    /// then fades back over the same time. Ignored while a fade runs.</summary>
    public static void Fade(string scene, Color color, float time)
    {
        if (_fader != null) return;
        var go = new GameObject("Fader", typeof(RectTransform));
        Object.DontDestroyOnLoad(go);
        go.AddComponent<Canvas>();
        var image = go.AddComponent<Image>();
        image.color = new Color(color.r, color.g, color.b, 0f);
        _fader = go.AddComponent<InitiateFader>();
        _fader.scene = scene;
        _fader.time = time;
        _fader.image = image;
    }
}

sealed class InitiateFader : MonoBehaviour
{
    internal string scene;
    internal float time;
    internal Image image;

    IEnumerator Start()
    {
        for (float t = 0f; t < time; t += Time.deltaTime) { SetAlpha(t / time); yield return null; }
        SetAlpha(1f);
        SceneManager.LoadScene(scene);
        yield return null;
        for (float t = 0f; t < time; t += Time.deltaTime) { SetAlpha(1f - t / time); yield return null; }
        SetAlpha(0f);
        Destroy(gameObject);
    }

    void SetAlpha(float a)
    {
        var c = image.color;
        c.a = a;
        image.color = c;
    }
}
