/*
 * Builds a full-screen popup menu page that shows a role title and its formatted description in a
 * vertical scroll view, and manages how it sits over the game's menu. Create makes the popup
 * hidden, attaches this component to a stretched panel and builds the UI. SetContent fills the
 * text. Open raises the popup's interaction priority above every open page and disables the page
 * it covers. ReleaseInput undoes that state and runs from Close, Dispose, OnDisable and OnDestroy,
 * and whenever Update finds another page current. Wheel, PageUp/PageDown and scrollbar dragging
 * are handled by hand in Update.
 */
using System.Reflection;
using MenuLib; using MenuLib.MonoBehaviors;
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SynoRio
{
    // Character details are displayed through this scrollable window.
    internal sealed class RoleInfoWindow : MonoBehaviour
    {
        /// <summary>
        /// Private game members looked up by reflection. Each may be null, and every use checks
        /// that first, either skipping the priority change or toggling the CanvasGroup directly.
        /// </summary>
        private static readonly FieldInfo priorityField = AccessTools.Field(typeof(MenuPage), "interactionPriority");
        private static readonly MethodInfo highestPriority = AccessTools.Method(typeof(MenuManager), "HighestOpenPriority");
        private static readonly MethodInfo setInteractable = AccessTools.Method(typeof(MenuPage), "SetInteractable");
        /// <summary>
        /// Page that was current when Open ran, and whether its CanvasGroup was interactable then
        /// (true if it had none). ReleaseInput uses both to restore that page.
        /// </summary>
        private MenuPage returnPage;
        private bool returnWasInteractable;
        private bool opened, draggingScrollbar;
        /// <summary>
        /// Popup priority read at creation, written back by ReleaseInput.
        /// </summary>
        private int originalPriority;
        private RectTransform scrollbarTrack;

        internal REPOPopupPage Page { get; private set; }
        internal TextMeshProUGUI Title { get; private set; }
        internal TextMeshProUGUI Body { get; private set; }
        internal ScrollRect Scroll { get; private set; }

        internal static RoleInfoWindow Create()
        {
            REPOPopupPage page = MenuAPI.CreateREPOPopupPage("Role information", REPOPopupPage.PresetSide.Left, true, false, 0f);
            // The page is deactivated at once so it stays hidden until Open.
            page.rectTransform.gameObject.SetActive(false);

            // The root stretches over the whole page with zero offsets and a bottom-left pivot,
            // and this component lives on it.
            RectTransform root = Rect("SyvoLor Fullscreen Role Information", page.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            root.pivot = Vector2.zero;
            RoleInfoWindow window = root.gameObject.AddComponent<RoleInfoWindow>();
            window.Page = page;
            // Falls back to 0 when the priority field was not found.
            window.originalPriority = priorityField != null ? (int)priorityField.GetValue(page.menuPage) : 0;
            window.Build();
            return window;
        }

        /// <summary>
        /// Cache of the last text shown; SetContent skips identical calls so the scroll position is
        /// kept. Because both start empty, a first call with an empty title and description does
        /// nothing.
        /// </summary>
        private string lastTitle = string.Empty;
        private string lastBody = string.Empty;

        private void Build()
        {
            Image background = gameObject.AddComponent<Image>();
            background.color = new Color(0.035f, 0.045f, 0.065f, 0.985f);
            // An opaque background that is a raycast target, so pointer events over the window hit
            // it rather than UI behind it.
            background.raycastTarget = true;

            // Title strip across the top, stopping 150 px short of the right edge to leave room
            // for the back button.
            RectTransform titleRect = Rect("Role Title", transform, new Vector2(0f, 1f), Vector2.one, new Vector2(28f, -76f), new Vector2(-150f, -16f));
            Title = titleRect.gameObject.AddComponent<TextMeshProUGUI>();
            Title.fontSize = 36f;
            Title.fontSizeMax = 36f;
            Title.fontSizeMin = 22f;
            Title.enableAutoSizing = true;
            Title.fontStyle = FontStyles.Bold;
            Title.alignment = TextAlignmentOptions.MidlineLeft;
            Title.enableWordWrapping = false;
            Title.raycastTarget = false;
            ModLocalization.ApplyFont(Title);

            // Box in the top-right corner, 112 by 38 px, holding a 112 by 34 Back button that
            // calls Close.
            RectTransform navigation = Rect("Role Info Navigation", transform, new Vector2(1f, 1f), Vector2.one, new Vector2(-138f, -62f), new Vector2(-26f, -24f));
            navigation.pivot = new Vector2(0.5f, 0.5f);
            REPOButton back = RoleMenuButton.Create("Back", Close, navigation, Vector2.zero, new Vector2(112f, 34f));
            ModLocalization.BindLabel(back.labelTMP, "Back", "Назад");

            // Scroll area inset 28 px at the sides and 24 at the bottom, and 86 px at the top to
            // clear the title.
            RectTransform scrollRect = Rect("Role Info Scroll", transform, Vector2.zero, Vector2.one, new Vector2(28f, 24f), new Vector2(-28f, -86f));
            // A transparent Image gives the scroll area a graphic that can receive pointer events.
            Image scrollImage = scrollRect.gameObject.AddComponent<Image>();
            scrollImage.color = Color.clear;
            // RoleInfoScrollRect ignores the wheel, so wheel input reaches the view only through
            // Update and ScrollBy.
            Scroll = scrollRect.gameObject.AddComponent<RoleInfoScrollRect>();
            Scroll.horizontal = false;
            Scroll.vertical = true;
            Scroll.movementType = ScrollRect.MovementType.Clamped;
            Scroll.scrollSensitivity = 28f;
            Scroll.inertia = true;

            // Viewport leaves 14 px on the right for the scrollbar, and RectMask2D clips the text
            // to it.
            RectTransform viewport = Rect("Role Info Viewport", scrollRect, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(-14f, 0f));
            viewport.gameObject.AddComponent<RectMask2D>();
            // Text is anchored across the top with a top-left pivot. The ContentSizeFitter below
            // sets its height to the preferred size, so long text grows downward and becomes
            // scrollable.
            RectTransform textRect = Rect("Role Info Text", viewport, new Vector2(0f, 1f), Vector2.one, Vector2.zero, Vector2.zero);
            textRect.pivot = new Vector2(0f, 1f);
            textRect.anchoredPosition = Vector2.zero;
            textRect.sizeDelta = Vector2.zero;
            Body = textRect.gameObject.AddComponent<TextMeshProUGUI>();
            Body.fontSize = 15f;
            Body.fontStyle = FontStyles.Normal;
            Body.alignment = TextAlignmentOptions.TopLeft;
            Body.color = new Color(0.89f, 0.92f, 0.96f, 1f);
            Body.enableWordWrapping = true;
            Body.richText = true;
            Body.lineSpacing = -2f;
            Body.paragraphSpacing = 0f;
            Body.overflowMode = TextOverflowModes.Overflow;
            Body.raycastTarget = false;
            ModLocalization.ApplyFont(Body);

            ContentSizeFitter fitter = textRect.gameObject.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            Scroll.viewport = viewport;
            Scroll.content = textRect;

            // Scrollbar track is a 6 px strip at the scroll area's right edge, with a handle the
            // Scrollbar sizes and moves.
            RectTransform track = Rect("Role Info Scrollbar", scrollRect, new Vector2(1f, 0f), Vector2.one, new Vector2(-6f, 0f), Vector2.zero);
            scrollbarTrack = track;
            Image trackImage = track.gameObject.AddComponent<Image>();
            trackImage.color = new Color(1f, 1f, 1f, 0.1f);
            RectTransform handle = Rect("Handle", track, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Image handleImage = handle.gameObject.AddComponent<Image>();
            handleImage.color = new Color(0.63f, 0.71f, 0.83f, 0.85f);
            Scrollbar scrollbar = track.gameObject.AddComponent<Scrollbar>();
            // Bottom-to-top matches verticalNormalizedPosition, where 1 is the top, and the same
            // mapping is used by the manual drag in Update.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.handleRect = handle;
            scrollbar.targetGraphic = handleImage;
            Scroll.verticalScrollbar = scrollbar;
            // AutoHide can deactivate the track when the text fits, which is why Update checks
            // activeInHierarchy before starting a drag.
            Scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        }

        internal void SetContent(int role, string title, string description)
        {
            if (title == lastTitle && description == lastBody) return;
            lastTitle = title;
            lastBody = description;
            Title.text = title;
            Color heading;
            // If the palette string does not parse, the title keeps its previous color.
            if (ColorUtility.TryParseHtmlString(RoleInfoFormatting.RoleColor(role), out heading))
            {
                Title.color = heading;
            }
            Body.text = RoleInfoFormatting.Format(description);
            // Canvas and layout are rebuilt at once so the content height is current before the
            // view is reset to the top.
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(Scroll.content);
            Scroll.StopMovement();
            Scroll.verticalNormalizedPosition = 1f;
        }

        internal void Open()
        {
            // Does nothing only if already open and still current. If opened is set but another
            // page took over, state is released and the page is opened again.
            if (opened && IsCurrentPage)
            {
                return;
            }
            // Restores any state from an earlier Open before capturing the new return page.
            ReleaseInput();
            returnPage = MenuManager.instance != null ? MenuManager.instance.currentMenuPage : null;
            CanvasGroup group = returnPage != null ? returnPage.GetComponent<CanvasGroup>() : null;
            returnWasInteractable = group == null || group.interactable;
            if (priorityField != null && highestPriority != null && MenuManager.instance != null)
            {
                int highest = (int)highestPriority.Invoke(MenuManager.instance, null);
                // Goes one above the highest open priority, so 3 becomes 4. At int.MaxValue it
                // stays equal to avoid overflow.
                priorityField.SetValue(Page.menuPage, highest < int.MaxValue ? highest + 1 : highest);
            }
            Page.OpenPage(false);
            opened = true;
            // The covered page is made non-interactive and the popup interactive, so input goes to
            // the popup.
            SetPageInteractable(returnPage, false);
            SetPageInteractable(Page.menuPage, true);
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(Scroll.content);
            Scroll.verticalNormalizedPosition = 1f;
        }

        private bool IsCurrentPage { get { return Page != null && MenuManager.instance != null && MenuManager.instance.currentMenuPage == Page.menuPage; } }
        private bool HasInput
        {
            get
            {
                // Input counts only while opened, current, and either without a CanvasGroup or
                // with an interactable one.
                return opened && IsCurrentPage && (Page.GetComponent<CanvasGroup>() == null || Page.GetComponent<CanvasGroup>().interactable);
            }
        }

        private void Update()
        {
            if (!opened)
            {
                return;
            }
            // Once another page is current, ReleaseInput clears opened, so Update stays idle until
            // Open runs again.
            if (!IsCurrentPage)
            {
                ReleaseInput();
                return;
            }
            if (!HasInput)
                return;

            float wheel = SemiFunc.InputScrollY();
            // Only the sign of the wheel value is used, giving one 48 px step per frame with
            // input. NaN and infinite readings are ignored.
            if (!float.IsNaN(wheel) && !float.IsInfinity(wheel) && Mathf.Abs(wheel) > 0.001f)
            {
                ScrollBy(Mathf.Sign(wheel));
            }
            // PageDown and PageUp move four steps, 192 px.
            if (Input.GetKeyDown(KeyCode.PageDown)) ScrollBy(-4f);
            if (Input.GetKeyDown(KeyCode.PageUp)) ScrollBy(4f);
            // A drag ends on any frame the left button is not held, and starts only on a press
            // over the visible track.
            if (!Input.GetMouseButton(0))
            {
                draggingScrollbar = false;
            }
            if (Input.GetMouseButtonDown(0) && scrollbarTrack.gameObject.activeInHierarchy && SemiFunc.UIMouseHover(Page.menuPage, scrollbarTrack, string.Empty, 4f, 0f))
            {
                draggingScrollbar = true;
            }
            if (draggingScrollbar)
            {
                // Local y divided by the track height gives the position, so y 150 on a 300 px
                // track yields 0.5. Max(1, height) keeps a zero-height track from dividing by
                // zero.
                float local = SemiFunc.UIMouseGetLocalPositionWithinRectTransform(scrollbarTrack).y;
                Scroll.StopMovement();
                Scroll.verticalNormalizedPosition = Mathf.Clamp01(local / Mathf.Max(1f, scrollbarTrack.rect.height));
            }
        }

        /// <summary>
        /// Converts steps of 48 px into normalized units over the scrollable range. With content
        /// 1048 px and viewport 600 px, the difference is 448 and one step adds about 0.107.
        /// Positive steps move toward the top. Nothing happens without input or when the text fits.
        /// </summary>
        internal void ScrollBy(float steps)
        {
            if (!HasInput)
                return;
            float difference = Scroll.content.rect.height - Scroll.viewport.rect.height;
            if (difference <= 0f)
                return;
            Scroll.StopMovement();
            Scroll.verticalNormalizedPosition = Mathf.Clamp01(Scroll.verticalNormalizedPosition + steps * 48f / difference);
        }

        /// <summary>
        /// Null pages are ignored. The reflected SetInteractable is used when found; otherwise
        /// interactable and blocksRaycasts on the CanvasGroup are set together.
        /// </summary>
        private static void SetPageInteractable(MenuPage page, bool value)
        {
            if (page == null)
            {
                return;
            }
            if (setInteractable != null)
            {
                setInteractable.Invoke(page, new object[] { value });
                return;
            }
            CanvasGroup group = page.GetComponent<CanvasGroup>();
            if (group != null)
            {
                group.interactable = group.blocksRaycasts = value;
            }
        }

        /// <summary>
        /// Can run any number of times. After the first call returnPage is null, so later calls
        /// only reset the flags and the priority. The covered page gets its old interactable state
        /// back only if it is current again.
        /// </summary>
        private void ReleaseInput()
        {
            opened = draggingScrollbar = false;
            if (Page != null && priorityField != null)
            {
                priorityField.SetValue(Page.menuPage, originalPriority);
            }
            if (returnPage != null && MenuManager.instance != null && MenuManager.instance.currentMenuPage == returnPage)
            {
                SetPageInteractable(returnPage, returnWasInteractable);
            }
            returnPage = null;
        }

        internal void Close()
        {
            // The page is closed before the state is released, so the return page can be current
            // again when ReleaseInput checks it.
            Page.ClosePage(false);
            ReleaseInput();
        }

        /// <summary>
        /// The window's root is a child of the page, so destroying the page object destroys this
        /// component too, and OnDestroy then runs ReleaseInput again.
        /// </summary>
        internal void Dispose()
        {
            if (Page == null)
            {
                return;
            }
            if (IsCurrentPage)
            {
                Close();
            }
            ReleaseInput();
            UnityEngine.Object.Destroy(Page.gameObject);
        }

        /// <summary>
        /// Restores priority and the covered page's state when the window is disabled or destroyed
        /// without Close.
        /// </summary>
        private void OnDisable()
        {
            ReleaseInput();
        }

        private void OnDestroy()
        {
            ReleaseInput();
        }

        /// <summary>
        /// Creates a RectTransform child on the parent's layer with the given anchors and offsets.
        /// SetParent with false keeps those local values instead of preserving world position.
        /// </summary>
        private static RectTransform Rect(string name, Transform parent, Vector2 min, Vector2 max, Vector2 offsetMin, Vector2 offsetMax)
        {
            GameObject gameObject = new GameObject(name, typeof(RectTransform));
            gameObject.layer = parent.gameObject.layer;
            RectTransform rect = gameObject.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = min;
            rect.anchorMax = max;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
            return rect;
        }
    }
}
