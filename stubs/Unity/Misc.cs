// Stand-in for TextMeshPro, UnityEngine.UI, UnityEngine.Events, UnityEngine.Animations.Rigging and UnityEngine.AI: the values the add-on reads and writes.
using System;
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = string.Empty;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : MonoBehaviour
    {
        public string text { get; set; } = string.Empty;
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public float fillAmount { get; set; } = 1f;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public class UnityEvent<T0>
    {
        // Listeners added at run time are not serialized, so Instantiate leaves them behind, as in the engine.
        [NonSerialized] UnityAction<T0> calls;

        public void AddListener(UnityAction<T0> call) => calls += call;
        public void RemoveListener(UnityAction<T0> call) => calls -= call;
        public void Invoke(T0 arg0) => calls?.Invoke(arg0);
    }
}

namespace UnityEngine.Animations.Rigging
{
    public struct ChainIKConstraintData
    {
        public Transform root;
        public Transform tip;
        public Transform target;
    }

    public interface IRigConstraint
    {
        float weight { get; set; }
    }

    public class ChainIKConstraint : MonoBehaviour, IRigConstraint
    {
        public ChainIKConstraintData data;
        public float weight { get; set; } = 1f;
    }
}

namespace UnityEngine.AI
{
    // Stand-in namespace only: the add-on imports it and uses none of its types.
    internal static class NamespaceMarker { }
}
