// Stands in for the engine's physics (UnityEngine): box colliders of active objects answer the
// scanner's overlap and ray queries, by layer mask and trigger rule. Nothing moves by itself.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum QueryTriggerInteraction
	{
		Ignore,
		Collide
	}

	public struct LayerMask
	{
		public int value;

		public static implicit operator int(LayerMask mask) => mask.value;
		public static implicit operator LayerMask(int value) => new LayerMask { value = value };
	}

	public class Rigidbody : Component
	{
	}

	public class Collider : Component
	{
		public bool isTrigger;

		// The body that moves the collider: on its own object or a parent.
		public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
	}

	// A box of the given size about the object's origin, in its local space.
	public class BoxCollider : Collider
	{
		public Vector3 size = Vector3.one;

		internal Vector3 Min => size / -2f;
		internal Vector3 Max => size / 2f;
	}

	public struct RaycastHit
	{
		public Collider collider;
		public float distance;
		public Vector3 point;
		public Vector3 normal;
	}

	public static class Physics
	{
		static IEnumerable<BoxCollider> Queried(int layerMask, QueryTriggerInteraction triggers)
		{
			foreach (GameObject go in GameObject.SceneObjects.ToArray())
			{
				if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
				foreach (Component c in go.Components)
				{
					if (c is BoxCollider box && !(box.isTrigger && triggers == QueryTriggerInteraction.Ignore))
					{
						yield return box;
					}
				}
			}
		}

		// The boxes that the sphere touches. The nearest point is found in the box's own space,
		// which is exact while the box's scale lies along its own axes.
		public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
		{
			List<Collider> found = new List<Collider>();
			foreach (BoxCollider box in Queried(layerMask, queryTriggerInteraction))
			{
				Vector3 local = box.transform.InverseTransformPoint(position);
				Vector3 min = box.Min;
				Vector3 max = box.Max;
				Vector3 nearest = new Vector3(Math.Clamp(local.x, min.x, max.x), Math.Clamp(local.y, min.y, max.y), Math.Clamp(local.z, min.z, max.z));
				if (Vector3.Distance(box.transform.TransformPoint(nearest), position) <= radius)
				{
					found.Add(box);
				}
			}
			return found.ToArray();
		}

		// Every box that the ray enters within maxDistance; a box that holds the origin is not hit.
		public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
		{
			direction.Normalize();
			List<RaycastHit> hits = new List<RaycastHit>();
			foreach (BoxCollider box in Queried(layerMask, queryTriggerInteraction))
			{
				// The map into the box's space is affine, so the ray's parameter stays the distance.
				Vector3 o = box.transform.InverseTransformPoint(origin);
				Vector3 d = box.transform.InverseTransformPoint(origin + direction) - o;
				float enter = float.NegativeInfinity;
				float exit = float.PositiveInfinity;
				Vector3 normal = Vector3.zero;
				for (int axis = 0; axis < 3; axis++)
				{
					float oa = Axis(o, axis);
					float da = Axis(d, axis);
					float lo = Axis(box.Min, axis);
					float hi = Axis(box.Max, axis);
					if (Math.Abs(da) < 1e-9f)
					{
						// Parallel to this pair of faces: inside them or a miss.
						if (oa < lo || oa > hi) exit = float.NegativeInfinity;
						continue;
					}
					float t1 = (lo - oa) / da;
					float t2 = (hi - oa) / da;
					if (t1 > t2) (t1, t2) = (t2, t1);
					if (t1 > enter)
					{
						enter = t1;
						normal = Unit(axis, da > 0f ? -1f : 1f);
					}
					exit = Math.Min(exit, t2);
				}
				if (enter <= exit && enter >= 0f && enter <= maxDistance)
				{
					hits.Add(new RaycastHit
					{
						collider = box,
						distance = enter,
						point = origin + direction * enter,
						normal = (box.transform.rotation * normal).normalized
					});
				}
			}
			return hits.ToArray();
		}

		static float Axis(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;

		static Vector3 Unit(int axis, float sign) => new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
	}
}
