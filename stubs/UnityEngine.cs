// Stands in for the engine (UnityEngine): objects that compare equal to null once destroyed, game
// objects with their components, transforms that compose through their parents, the frame clock
// that the host advances, and the editor's attributes.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
	public class HeaderAttribute : Attribute
	{
		public HeaderAttribute(string header) { }
	}

	public class TooltipAttribute : Attribute
	{
		public TooltipAttribute(string tooltip) { }
	}

	// The editor's menu calls the marked method by this name.
	[AttributeUsage(AttributeTargets.Method)]
	public class ContextMenu : Attribute
	{
		public ContextMenu(string itemName) { }
	}

	public class Object
	{
		public string name;
		bool _destroyed;

		static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;

		public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
		public static bool operator !=(Object a, Object b) => !(a == b);
		public override bool Equals(object other) => ReferenceEquals(this, other);
		public override int GetHashCode() => base.GetHashCode();

		// A copy with copies of its components, the same active state and the same local pose.
		public static GameObject Instantiate(GameObject original)
		{
			// Unity also copies the children, adds a (Clone) suffix to the name and runs Awake on
			// the copy; this stub keeps the name, copies no children and calls nothing on the
			// copy.
			GameObject copy = new GameObject(original.name);
			copy.transform.localPosition = original.transform.localPosition;
			copy.transform.localRotation = original.transform.localRotation;
			copy.transform.localScale = original.transform.localScale;
			foreach (Component c in original.Components)
			{
				if (c is Transform) continue;
				Component clone = (Component)c.MemberwiseClone();
				clone.gameObject = copy;
				copy.Components.Add(clone);
			}
			copy.SetActive(original.activeSelf);
			return copy;
		}

		// Takes effect at once: the object, its components and its children are gone, and each
		// behaviour has had OnDestroy.
		public static void Destroy(Object obj)
		{
			// Unity holds the real destruction until the current frame's update loop ends; here
			// the object compares equal to null at once, and OnDestroy has run before this call
			// returns.
			if (IsNull(obj)) return;
			obj._destroyed = true;
			if (obj is GameObject go)
			{
				// Behaviours hear of it while the hierarchy still stands.
				foreach (Component c in go.Components.ToArray())
				{
					if (!(c is Transform)) Destroy(c);
				}
				foreach (Transform child in go.transform.Children.ToArray())
				{
					Destroy(child.gameObject);
				}
				go.transform.SetParent(null, false);
				GameObject.SceneObjects.Remove(go);
				Destroy(go.transform);
			}
			else if (obj is Component component)
			{
				component.gameObject.Components.Remove(component);
				if (component is MonoBehaviour)
				{
					MethodInfo onDestroy = obj.GetType().GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
					onDestroy?.Invoke(obj, null);
				}
			}
		}
	}

	public class GameObject : Object
	{
		// The one scene there is: every live game object.
		internal static readonly List<GameObject> SceneObjects = new List<GameObject>();

		internal readonly List<Component> Components = new List<Component>();

		public GameObject(string name, params Type[] components)
		{
			this.name = name;
			// A RectTransform among the components takes the place of the plain Transform.
			Type transformType = Array.Find(components, t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
			transform = (Transform)Activator.CreateInstance(transformType);
			transform.gameObject = this;
			Components.Add(transform);
			foreach (Type t in components)
			{
				if (t != transformType) AddComponent(t);
			}
			SceneObjects.Add(this);
		}

		public Transform transform { get; }
		public bool activeSelf { get; private set; } = true;
		public int layer;
		public Scene scene => new Scene();

		internal bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

		public void SetActive(bool value)
		{
			// Unity would also send OnEnable or OnDisable to the object's behaviours; this stub
			// only sets the flag.
			activeSelf = value;
		}

		public T GetComponent<T>()
		{
			foreach (Component c in Components)
			{
				if (c is T found) return found;
			}
			return default(T);
		}

		public T AddComponent<T>() where T : Component
		{
			return (T)AddComponent(typeof(T));
		}

		Component AddComponent(Type type)
		{
			Component c = (Component)Activator.CreateInstance(type);
			c.gameObject = this;
			Components.Add(c);
			return c;
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;

		public T GetComponent<T>() => gameObject.GetComponent<T>();

		// Itself first, then each parent in turn.
		public T GetComponentInParent<T>()
		{
			for (Transform t = transform; t != null; t = t.parent)
			{
				T found = t.gameObject.GetComponent<T>();
				if (found != null) return found;
			}
			return default(T);
		}
	}

	public class MonoBehaviour : Component
	{
	}

	public class Transform : Component
	{
		internal readonly List<Transform> Children = new List<Transform>();

		public Transform parent { get; private set; }
		public Vector3 localPosition { get; set; }
		public Quaternion localRotation { get; set; } = Quaternion.identity;
		public Vector3 localScale { get; set; } = Vector3.one;

		public Vector3 localEulerAngles
		{
			// This property can only be written here; Unity's localEulerAngles can also be read
			// back.
			set { localRotation = Quaternion.Euler(value); }
		}

		public Vector3 position
		{
			get { return parent == null ? localPosition : parent.TransformPoint(localPosition); }
			set { localPosition = parent == null ? value : parent.InverseTransformPoint(value); }
		}

		public Quaternion rotation
		{
			get { return parent == null ? localRotation : parent.rotation * localRotation; }
			set { localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
		}

		public Vector3 forward => rotation * Vector3.forward;
		public Vector3 right => rotation * Vector3.right;
		public Vector3 up => rotation * Vector3.up;

		public int childCount => Children.Count;
		public Transform GetChild(int index) => Children[index];

		public void SetParent(Transform newParent)
		{
			SetParent(newParent, true);
		}

		public void SetParent(Transform newParent, bool worldPositionStays)
		{
			Vector3 worldPosition = position;
			Quaternion worldRotation = rotation;
			parent?.Children.Remove(this);
			parent = newParent;
			parent?.Children.Add(this);
			// With worldPositionStays true, Unity keeps the world scale as well; this stub keeps
			// only position and rotation and leaves localScale unchanged.
			if (worldPositionStays)
			{
				position = worldPosition;
				rotation = worldRotation;
			}
		}

		// True for the transform itself too.
		public bool IsChildOf(Transform ancestor)
		{
			for (Transform t = this; t != null; t = t.parent)
			{
				if (t == ancestor) return true;
			}
			return false;
		}

		internal Vector3 TransformPoint(Vector3 point)
		{
			Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
			return parent == null ? local : parent.TransformPoint(local);
		}

		public Vector3 InverseTransformPoint(Vector3 point)
		{
			Vector3 local = parent == null ? point : parent.InverseTransformPoint(point);
			return Vector3.Divide(Quaternion.Inverse(localRotation) * (local - localPosition), localScale);
		}

		public Vector3 InverseTransformDirection(Vector3 direction)
		{
			return Quaternion.Inverse(rotation) * direction;
		}

		public void SetAsLastSibling()
		{
			if (parent == null) return;
			parent.Children.Remove(this);
			parent.Children.Add(this);
		}
	}

	public class RectTransform : Transform
	{
		public Rect rect;
	}

	public struct Rect
	{
		public float width;
		public float height;
	}

	public class CanvasGroup : Component
	{
		public float alpha = 1f;
	}

	public struct Color
	{
		public float r;
		public float g;
		public float b;
		public float a;

		public Color(float r, float g, float b, float a)
		{
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}
	}

	// The host advances the clock one frame at a time.
	public static class Time
	{
		/// <summary>
		/// These are settable here so the host can advance the clock; in Unity both are read-only
		/// and set by the engine.
		/// </summary>
		public static float deltaTime { get; set; }
		public static int frameCount { get; set; }
	}

	public static class Debug
	{
		public static void Log(object message)
		{
			Console.WriteLine(message);
		}
	}
}

namespace UnityEngine.SceneManagement
{
	public struct Scene
	{
		public int rootCount => UnityEngine.GameObject.SceneObjects.FindAll(go => go.transform.parent == null).Count;
	}
}
