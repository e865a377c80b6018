// Stands in for the engine's UI (UnityEngine.UI): the text and image that the scanner's screen
// shows. Nothing is drawn; the host reads their values.
namespace UnityEngine.UI
{
	public class Text : MonoBehaviour
	{
		public string text;
	}

	public class Image : MonoBehaviour
	{
		public Color color = new Color(1f, 1f, 1f, 1f);
	}
}
