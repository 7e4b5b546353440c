/*
 * Plays a short grow-in animation on a networked object whose ZDO carries a recent regrowth
 * timestamp. Start reads the timestamp once. When it is fresh, a coroutine scales a copy of the
 * named child visual from zero to full size while the real child is hidden, then destroys the copy
 * and shows the child again.
 */
using UnityEngine;

namespace YggShootGrowth
{
    /// <summary>
    /// Marks a regrown shoot. When it was regrown moments ago, its visual scales up from
    /// nothing in a short animation.
    /// </summary>
    internal class GrowingYggShoot : MonoBehaviour
    {
        internal static readonly int RegrownAtKey = "YggShootGrowth_regrownAt".GetStableHashCode();

        private const string VisualName = "beech";
        private const float AnimationTime = 0.3f;
        private const double FreshSeconds = 3.0;

        private void Start()
        {
            var view = GetComponent<ZNetView>();
            var zdo = view ? view.GetZDO() : null;
            if (zdo == null || !ZNet.instance)
            {
                return;
            }
            var regrownAt = zdo.GetLong(RegrownAtKey, 0L);
            if (regrownAt == 0L)
            {
                return;
            }
            // The stored value is ZNet world time in ticks, so both sides are world-time
            // DateTimes; for example a shoot regrown 1.5 s ago animates, while one loaded 4 s
            // after regrowth does not.
            var age = (ZNet.instance.GetTime() - new System.DateTime(regrownAt)).TotalSeconds;
            if (age > FreshSeconds)
            {
                return;
            }
            var visual = transform.Find(VisualName);
            if (visual)
            {
                StartCoroutine(GrowAnimation(visual.gameObject));
            }
        }

        private System.Collections.IEnumerator GrowAnimation(GameObject visual)
        {
            // transform.Find with a plain name returns a direct child, so the copy has the same
            // parent and reusing the child's local scale gives the same final size.
            var animated = Instantiate(visual, visual.transform.position, visual.transform.rotation, transform);
            animated.isStatic = false;

            var lodGroup = GetComponent<LODGroup>();
            if (lodGroup)
            {
                lodGroup.fadeMode = LODFadeMode.None;
            }

            visual.SetActive(false);
            var fullScale = visual.transform.localScale;
            // Scale grows linearly with elapsed frame time: at 0.15 s it is half of full size, and
            // Clamp01 caps it at full.
            for (var t = 0f; t < AnimationTime; t += Time.deltaTime)
            {
                animated.transform.localScale = fullScale * Mathf.Clamp01(t / AnimationTime);
                yield return null;
            }
            Object.Destroy(animated);
            visual.SetActive(true);
        }
    }
}
