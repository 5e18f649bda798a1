/*
 * Shows a team wheel on its own overlay canvas and animates it by hand in Update, using unscaled
 * time so that a paused game or a zero time scale does not stop it. Open builds the UI once and
 * resets state. Spin asks the plug-in for a roll, and the answer arrives later through
 * FinishRequest, which sets the target team. Update keeps the wheel spinning for at least a
 * second, eases it onto the target, calls Land to hand the team to the plug-in and closes three
 * seconds later. Icons are read from embedded PNGs once and freed in OnDestroy.
 */
using System;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorriRio
{
    /// <summary>
    /// The team wheel. Spinning asks the server for a roll; the wheel turns until the answer comes,
    /// then slows onto the team it names, gives it to the player and closes. After a failed roll the
    /// player may spin again or close the wheel.
    /// </summary>
    internal sealed class RouletteUI : MonoBehaviour
    {
        /// <summary>
        /// Spin speed is in degrees per second; the other three are seconds: the least spin before
        /// landing, the length of the landing and the delay before closing.
        /// </summary>
        private const float SpinSpeed = 540f, MinimumSpin = 1f, LandSeconds = 2f, CloseDelay = 3f;
        /// <summary>
        /// One slot per team in Teams.All order, all filled together on the first GetTeamIcon call.
        /// </summary>
        private readonly Sprite[] _icons = new Sprite[Teams.All.Length];
        private bool _iconsRead;
        private GameObject _root;
        private RectTransform _wheel;
        private TextMeshProUGUI _status;
        private Button _spin, _close;
        /// <summary>
        /// _spinning stays true while the wheel turns freely or lands; _target stays Team.None
        /// until a successful answer.
        /// </summary>
        private bool _spinning;
        private Team _target;
        /// <summary>
        /// A _landStart below zero means no landing is under way, and a _closeAt of zero means no
        /// close is scheduled; Close resets both.
        /// </summary>
        private float _angle, _landFrom, _landTo, _landStart = -1f, _minimumSpinEnd, _closeAt;

        internal bool IsOpen => _root != null && _root.activeSelf;

        internal void Open()
        {
            // Build runs only once, and Close is then reused to reset every spin and landing
            // field, whether or not the wheel was shown before.
            if (_root == null) Build();
            Close();
            _status.text = "Крути колесо, чтобы узнать свою команду.";
            _status.color = Color.white;
            _spin.interactable = true;
            _close.gameObject.SetActive(false);
            _root.SetActive(true);
            ShowCursor();
        }

        internal void Close()
        {
            if (_root != null) _root.SetActive(false);
            _spinning = false;
            _target = Team.None;
            _landStart = -1f;
            _closeAt = 0f;
        }

        private void Spin()
        {
            _spin.interactable = false;
            _close.gameObject.SetActive(false);
            _status.text = "Колесо крутится...";
            _status.color = Color.white;
            _spinning = true;
            // The wheel turns for at least MinimumSpin seconds from here, even if the answer comes
            // at once.
            _minimumSpinEnd = Time.unscaledTime + MinimumSpin;
            Plugin.Instance.RequestRoll();
        }

        /// <summary>
        /// The server's answer. A team is landed on even when the wheel stands still; once a team is
        /// on its way, later answers are ignored. Team.None stops the wheel and lets the player spin
        /// again or close.
        /// </summary>
        internal void FinishRequest(Team team)
        {
            // When the wheel is closed the answer is dropped, e.g. when the player closed it
            // before the answer came.
            if (!IsOpen || _target != Team.None) return;
            if (team == Team.None)
            {
                _spinning = false;
                _status.text = "Не удалось выдать команду. Попробуй снова у храма.";
                _status.color = Color.white;
                _spin.interactable = true;
                _close.gameObject.SetActive(true);
                return;
            }
            // If no spin is running the minimum spin is waived, so landing begins on the next
            // Update.
            if (!_spinning) _minimumSpinEnd = Time.unscaledTime;
            _spinning = true;
            _target = team;
            _spin.interactable = false;
            _close.gameObject.SetActive(false);
        }

        private void Update()
        {
            if (!IsOpen) return;
            float now = Time.unscaledTime;
            // Runs once per landing, because _landStart is set inside and later frames skip this
            // block.
            if (_target != Team.None && _landStart < 0f && now >= _minimumSpinEnd)
            {
                _landStart = now;
                // For team index 2 with the wheel at 1000°, Repeat(240 − 1000, 360) is 320, so the
                // target is 1000 + 360 + 320 = 1680°, which is 240° modulo 360, the angle that
                // brings that icon to the top.
                _landFrom = _angle;
                // One more full turn, then the team's place comes under the pointer at the top.
                _landTo = _angle + 360f + Mathf.Repeat(Array.IndexOf(Teams.All, _target) * 120f - _angle, 360f);
            }
            if (_landStart >= 0f)
            {
                // t runs from 0 to 1 over LandSeconds, and the eased value 1 − (1 − t)² starts
                // fast and slows to a stop: halfway in time (t = .5) the wheel has covered .75 of
                // the way.
                float t = Mathf.Clamp01((now - _landStart) / LandSeconds);
                _angle = Mathf.Lerp(_landFrom, _landTo, 1f - (1f - t) * (1f - t));
                // Land makes _closeAt non-zero, so it runs once even though t stays at 1 on later
                // frames.
                if (t >= 1f && _closeAt == 0f) Land();
            }
            else if (_spinning)
                _angle += SpinSpeed * Time.unscaledDeltaTime;
            // A positive z angle turns the wheel counterclockwise, which carries an icon placed
            // clockwise by the same angle up to the top.
            _wheel.localEulerAngles = new Vector3(0f, 0f, _angle);
            // Close resets _target, so a later answer can start a landing only after the wheel is
            // opened again.
            if (_closeAt > 0f && now >= _closeAt) Close();
        }

        private void Land()
        {
            _spinning = false;
            // From here _closeAt is above zero, which stops Update from landing again and
            // schedules the close.
            _closeAt = Time.unscaledTime + CloseDelay;
            _status.text = Plugin.TeamName(_target);
            _status.color = Plugin.TeamColor(_target);
            // When Plugin.Instance is null the team is only shown on the label and not given.
            Plugin.Instance?.SetLocalTeam(_target, replace: true, keepWheel: true);
        }

        /// <summary>
        /// Team i sits i × 120° clockwise from the top, so turning the wheel by that angle brings it
        /// under the pointer.
        /// </summary>
        private void Build()
        {
            _root = new GameObject("PTR_Roulette", typeof(RectTransform), typeof(Canvas));
            _root.transform.SetParent(transform, false);
            Canvas canvas = _root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Order 100 draws this canvas above overlay canvases with a lower sorting order.
            canvas.sortingOrder = 100;
            Label(_root.transform, "Рулетка команд", new Vector2(0f, 230f), 40f);
            _wheel = Place(new GameObject("Wheel", typeof(RectTransform)), _root.transform, Vector2.zero, new Vector2(300f, 300f));
            for (int i = 0; i < Teams.All.Length; i++)
            {
                // Icons are spread evenly clockwise from the top (x is the sine of the angle, y
                // the cosine) at radius 110 inside the 300-unit wheel, so the first team sits
                // straight above the centre.
                double angle = i * 2 * Math.PI / Teams.All.Length;
                Image icon = new GameObject("Icon" + Teams.All[i], typeof(RectTransform), typeof(Image)).GetComponent<Image>();
                Place(icon.gameObject, _wheel, new Vector2(110f * (float)Math.Sin(angle), 110f * (float)Math.Cos(angle)), new Vector2(64f, 64f));
                icon.sprite = GetTeamIcon(Teams.All[i]);
                // Each name sits 48 units below its icon in the team colour, and as the icon's
                // child it turns with the wheel.
                Label(icon.transform, Plugin.TeamName(Teams.All[i]), new Vector2(0f, -48f), 22f).color = Plugin.TeamColor(Teams.All[i]);
            }
            _status = Label(_root.transform, "", new Vector2(0f, -190f), 26f);
            _spin = MakeButton("Крутить", new Vector2(0f, -240f), Spin);
            _close = MakeButton("Закрыть", new Vector2(0f, -290f), Close);
        }

        private static RectTransform Place(GameObject item, Transform parent, Vector2 position, Vector2 size)
        {
            RectTransform rect = (RectTransform)item.transform;
            rect.SetParent(parent, false);
            // With anchors and pivot at the centre, anchoredPosition is an offset from the
            // parent's centre, e.g. (0, -240) is 240 units below it.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, .5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        private static TextMeshProUGUI Label(Transform parent, string text, Vector2 position, float size)
        {
            TextMeshProUGUI label = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            // The box is 400 units wide and 12 units taller than the font size.
            Place(label.gameObject, parent, position, new Vector2(400f, size + 12f));
            label.text = text;
            label.fontSize = size;
            label.alignment = TextAlignmentOptions.Center;
            // The text takes no pointer hits, so it never blocks a click meant for a button.
            label.raycastTarget = false;
            return label;
        }

        private Button MakeButton(string text, Vector2 position, Action click)
        {
            Button button = new GameObject("Button", typeof(RectTransform), typeof(Image), typeof(Button)).GetComponent<Button>();
            Place(button.gameObject, _root.transform, position, new Vector2(200f, 40f));
            Label(button.transform, text, Vector2.zero, 24f);
            // Wrapped in a lambda because AddListener takes a UnityAction, not an Action.
            button.onClick.AddListener(() => click());
            return button;
        }

        internal Sprite GetTeamIcon(Team team)
        {
            int index = Array.IndexOf(Teams.All, team);
            // Team.None or any value outside Teams.All gives null without reading any icons.
            if (index < 0) return null;
            if (!_iconsRead)
            {
                // The flag is set before reading, so icons that failed stay null and are not tried
                // again.
                _iconsRead = true;
                for (int i = 0; i < Teams.All.Length; i++) _icons[i] = ReadIcon(Teams.All[i].ToString());
            }
            return _icons[index];
        }

        /// <summary>
        /// Reads the PNG embedded as Icons/&lt;name&gt;.png into a sprite of that name. Null, with a
        /// warning, when it is missing or not a PNG.
        /// </summary>
        internal static Sprite ReadIcon(string name)
        {
            try
            {
                // The resource name joins the namespace, folder and file with dots:
                // NorriRio.Icons.<name>.png.
                using (Stream stream = typeof(RouletteUI).Assembly.GetManifestResourceStream("NorriRio.Icons." + name + ".png"))
                using (MemoryStream data = new MemoryStream())
                {
                    // Both failures are thrown so that the one catch below logs them and returns
                    // null.
                    if (stream == null) throw new FileNotFoundException("no embedded icon");
                    stream.CopyTo(data);
                    // 2×2 is only a starting size; LoadImage resizes the texture to fit the image.
                    Texture2D texture = new Texture2D(2, 2) { name = name };
                    if (!texture.LoadImage(data.ToArray()))
                    {
                        // Destroyed here because the catch returns null and nothing else holds the
                        // texture.
                        Destroy(texture);
                        throw new InvalidDataException("not a PNG image");
                    }
                    // The sprite covers the whole image and is pivoted at its centre.
                    Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(.5f, .5f));
                    sprite.name = name;
                    return sprite;
                }
            }
            catch (Exception ex)
            {
                // Logged through the plug-in when it exists; otherwise the failure passes without
                // a message.
                Plugin.Instance?.LogWarning("Icon " + name + " could not be read: " + ex.Message);
                return null;
            }
        }

        internal static void ShowCursor()
        {
            // Unlocks and shows the system cursor so the wheel's buttons can be clicked.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private void OnDestroy()
        {
            // Only sprites cached by GetTeamIcon are freed here, each with its texture; sprites
            // returned straight from ReadIcon belong to their caller.
            foreach (Sprite sprite in _icons)
                if (sprite != null)
                {
                    Destroy(sprite.texture);
                    Destroy(sprite);
                }
        }
    }
}
