// Stand-in for the game: boot logos, the start screen (main menu, intro cinematic), the in-game menu and text localization.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

// The first scene: logos, the save notice and the health warning, each shown for a while, then the start scene.
public class SceneLoader : MonoBehaviour
{
    public string m_startScene = "start";
    public GameObject m_logos, m_saveNotification, m_healthWarning;
    public float m_logoTime = 3f, m_noticeTime = 2f;
    bool _showLogos = true;
    bool _showSaveNotification = true;
    bool _showHealthWarning = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => StartCoroutine(LoadStartScene());

    IEnumerator LoadStartScene()
    {
        if (_showLogos) yield return Show(m_logos, m_logoTime);
        if (_showSaveNotification) yield return Show(m_saveNotification, m_noticeTime);
        if (_showHealthWarning) yield return Show(m_healthWarning, m_noticeTime);
        AsyncOperation load = SceneManager.LoadSceneAsync(m_startScene);
        while (!load.isDone) yield return null;
    }

    IEnumerator Show(GameObject screen, float time)
    {
        if (screen != null) screen.SetActive(true);
        yield return new WaitForSeconds(time);
        if (screen != null) screen.SetActive(false);
    }
}

public class CinematicsManager : MonoBehaviour
{
    public static CinematicsManager s_instance;
    public bool m_introOnStartup = true;
    public float m_introLength = 8f;
    float m_timer = -1f;

    void Awake() => s_instance = this;
    void OnDestroy() { if (s_instance == this) s_instance = null; }

    public void PlayIntro() { m_timer = 0f; Debug.Log("Playing intro cinematic"); }
    public bool IsPlaying() => m_timer >= 0f;

    void Update()
    {
        if (m_timer < 0f) return;
        m_timer += Time.deltaTime;
        if (m_timer >= m_introLength || Input.GetKeyDown(KeyCode.Escape)) m_timer = -1f;
    }
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public string m_worldScene = "main";
    public GameObject m_mainMenu, m_settingsPanel;
    bool m_startRequested;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        if (m_mainMenu == null) m_mainMenu = Utils.FindChild(transform, "Menu")?.gameObject;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    // The intro plays on the first start of the game only.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (!Game.m_hasStartedOnce && CinematicsManager.s_instance != null && CinematicsManager.s_instance.m_introOnStartup) CinematicsManager.s_instance.PlayIntro();
        Game.m_hasStartedOnce = true;
        Hook("Start", OnStartGame);
        Hook("Settings", OnSettings);
        Hook("Quit", Application.Quit);
        if (m_mainMenu != null) m_mainMenu.SetActive(!IsIntroPlaying());
    }

    void Hook(string button, UnityEngine.Events.UnityAction action)
    {
        Transform t = Utils.FindChild(m_mainMenu != null ? m_mainMenu.transform : transform, button);
        Button b = t != null ? t.GetComponent<Button>() : null;
        if (b != null) b.onClick.AddListener(action);
    }

    static bool IsIntroPlaying() => CinematicsManager.s_instance != null && CinematicsManager.s_instance.IsPlaying();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (m_mainMenu != null && m_mainMenu.activeSelf == IsIntroPlaying()) m_mainMenu.SetActive(!IsIntroPlaying());
        if (m_startRequested)
        {
            m_startRequested = false;
            SceneManager.LoadScene(m_worldScene);
        }
    }

    public void OnStartGame() => m_startRequested = true;
    public void OnSettings() { if (m_settingsPanel != null) m_settingsPanel.SetActive(!m_settingsPanel.activeSelf); }
}

// The in-game menu, opened and closed with Escape.
public class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_root;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_root != null && instance.m_root.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape) && m_root != null) m_root.SetActive(!m_root.activeSelf);
    }
}

// Replaces a "$key" in the Text beside it with the current language's string, whenever it is enabled.
public class Localize : MonoBehaviour
{
    static readonly Dictionary<string, string> s_english = new Dictionary<string, string>
    {
        { "$menu_start", "Start game" }, { "$menu_settings", "Settings" }, { "$menu_exit", "Quit" },
        { "$menu_continue", "Continue" }, { "$menu_logout", "Logout" },
    };
    public string m_key;
    Text m_text;

    void Awake()
    {
        m_text = GetComponent<Text>();
        if (string.IsNullOrEmpty(m_key) && m_text != null) m_key = m_text.text;
    }

    void OnEnable() => Refresh();

    public void Refresh()
    {
        if (m_text != null && m_key != null) m_text.text = Translate(m_key);
    }

    public static string Translate(string key) => s_english.TryGetValue(key, out string s) ? s : key.TrimStart('$');
}
