using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace NorsaVia.UI
{
    // TMP 라벨이 비면 레이아웃 슬롯을 통째 비운다. 라벨 오브젝트는 그대로 둔다.
    // 글이 바뀔 때마다 높이를 다시 재고 부모 레이아웃을 다시 짜게 한다.
    public class HideWhenEmpty : MonoBehaviour
    {
        TextMeshProUGUI text;
        LayoutElement layout;
        string last;

        // 레이아웃 슬롯(라벨과 같은 오브젝트)에 미리 붙여 둔다.
        public static void Apply(TextMeshProUGUI t)
        {
            if (t == null) return;
            GlassKit.GetOrAdd<HideWhenEmpty>(t.gameObject).Sync(true);
        }

        void Awake() { Sync(true); }
        void LateUpdate() { Sync(false); }

        void Sync(bool force)
        {
            if (text == null) text = GetComponent<TextMeshProUGUI>();
            if (layout == null) layout = GlassKit.GetOrAdd<LayoutElement>(gameObject);
            if (text == null) return;
            if (!force && text.text == last) return;
            last = text.text;

            bool empty = string.IsNullOrEmpty(last);
            layout.ignoreLayout = empty;
            text.enabled = !empty;
            if (!empty)
            {
                // 라벨 자신의 폭이 아직 없으면 부모 폭으로 잰 높이를 쓴다.
                float w = ((RectTransform)transform).rect.width;
                if (w < 1f && transform.parent is RectTransform pr) w = pr.rect.width;
                layout.preferredHeight = Mathf.Ceil(text.GetPreferredValues(last, Mathf.Max(1f, w), 0f).y);
            }
            // 부모 레이아웃을 다시 짜도록 표시한다.
            if (transform.parent is RectTransform prt) LayoutRebuilder.MarkLayoutForRebuild(prt);
        }
    }

    // 버튼 폭이 텍스트·아이콘 폭을 따라 늘게 한다.
    // 잰 폭이 전보다 넓어질 때만 다시 맞춘다.
    public class BtnAutoHug : MonoBehaviour
    {
        public TextMeshProUGUI label;
        public RectTransform icon;  // mode 1·2에서 쓴다
        public int mode;            // 0 텍스트 전용 · 1 왼쪽 아이콘 · 2 오른쪽 아이콘
        public float measured;      // 이보다 넓어질 때만 다시 맞춘다(루프 방지)
        public bool setPreferred;   // preferredWidth도 같이 키운다
        bool pending;

        public static BtnAutoHug Attach(GameObject go, TextMeshProUGUI label, RectTransform icon, int mode, float measured)
        {
            var ah = go.GetComponent<BtnAutoHug>();
            if (ah == null) ah = go.AddComponent<BtnAutoHug>();
            ah.label = label; ah.icon = icon; ah.mode = mode; ah.measured = measured; ah.pending = true;
            return ah;
        }

        void OnEnable() { pending = true; }

        void LateUpdate()
        {
            if (!pending || label == null) return;
            pending = false;
            float tw = Mathf.Ceil(label.GetPreferredValues(label.text).x);
            if (tw <= measured + 0.5f) return;
            measured = tw;
            float inner = mode == 0 ? tw : tw + 7f + 16f;
            var rt = label.rectTransform;
            if (mode == 1) { icon.anchoredPosition = new Vector2(-inner / 2 + 8, 0); rt.sizeDelta = new Vector2(tw + 2, 20); rt.anchoredPosition = new Vector2(-inner / 2 + 16 + 7 + tw / 2, 0); }
            else if (mode == 2) { icon.anchoredPosition = new Vector2(inner / 2 - 8, 0); rt.sizeDelta = new Vector2(tw + 2, 20); rt.anchoredPosition = new Vector2(-inner / 2 + tw / 2, 0); }
            // LayoutElement의 최소 폭을 내용 폭에 맞춰 키운다.
            var le = GetComponent<LayoutElement>();
            if (le != null)
            {
                // 왼쪽 여백 14 + 내용 + 오른쪽 여백 14.
                float req = 14f + inner + 14f;
                le.minWidth = Mathf.Max(le.minWidth, req);
                if (setPreferred) le.preferredWidth = Mathf.Max(le.preferredWidth, req);
            }
            if (transform.parent is RectTransform prt) LayoutRebuilder.MarkLayoutForRebuild(prt);
        }
    }
}
