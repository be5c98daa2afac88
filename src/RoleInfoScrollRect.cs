/*
 * ScrollRect whose OnScroll is empty, so it ignores mouse-wheel events.
 */
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace SynoRio
{
    internal sealed class RoleInfoScrollRect : ScrollRect
    {
        public override void OnScroll(PointerEventData eventData) { }
    }
}
