// Stand-in for MenuLib: a popup page that opens over the current menu page and lays out a scrolling list of controls.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace MenuLib.MonoBehaviors
{
    public partial class REPOPopupPage
    {
        public RectTransform rectTransform;
        public RectTransform maskRectTransform;
        public MenuPage menuPage;
        public TextMeshProUGUI headerTMP;
        public REPOScrollView scrollView;
        // Asked when Escape is pressed while this page is the current one; true closes the page.
        public Func<bool> onEscapePressed;
        internal bool cachePage;
        private MenuPage previousPage;

        public void AddElement(Action<Transform> builder) => builder(transform);

        public void AddElementToScrollView(Func<Transform, RectTransform> builder, float topPadding = 0f, float bottomPadding = 0f)
        {
            var element = builder(scrollView.transform);
            if (element != null) scrollView.elements.Add((element, topPadding, bottomPadding));
        }

        public void OpenPage(bool openOnTop)
        {
            gameObject.SetActive(true);
            menuPage.currentPageState = MenuPage.PageState.Active;
            var manager = MenuManager.instance;
            if (manager != null && manager.currentMenuPage != menuPage)
            {
                previousPage = manager.currentMenuPage;
                manager.currentMenuPage = menuPage;
            }
            scrollView.UpdateElements();
        }

        public void ClosePage(bool closePagesAddedOnTop)
        {
            if (!gameObject.activeSelf) return;
            gameObject.SetActive(false);
            menuPage.currentPageState = MenuPage.PageState.Closing;
            var manager = MenuManager.instance;
            if (manager != null && manager.currentMenuPage == menuPage)
                manager.currentMenuPage = previousPage;
            previousPage = null;
            // A page that is not cached is built anew next time.
            if (!cachePage) Destroy(gameObject);
        }

        private void Update()
        {
            var manager = MenuManager.instance;
            if (manager == null || manager.currentMenuPage != menuPage || !Input.GetKeyDown(KeyCode.Escape)) return;
            if (onEscapePressed == null || onEscapePressed()) ClosePage(false);
        }
    }

    public partial class REPOScrollView
    {
        internal readonly List<(RectTransform element, float topPadding, float bottomPadding)> elements =
            new List<(RectTransform element, float topPadding, float bottomPadding)>();
        internal float spacing;

        // Stacks the active elements from the top down and sizes the content to hold them.
        public void UpdateElements()
        {
            elements.RemoveAll(entry => entry.element == null);
            float y = 0f;
            foreach (var (element, topPadding, bottomPadding) in elements)
            {
                if (!element.gameObject.activeSelf) continue;
                y += topPadding;
                element.anchoredPosition = new Vector2(element.anchoredPosition.x, -y);
                y += element.rect.height + bottomPadding + spacing;
            }
            var content = (RectTransform)transform;
            content.sizeDelta = new Vector2(content.sizeDelta.x, y);
        }
    }
}
