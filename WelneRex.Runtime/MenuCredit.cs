using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace WelneRex
{
    /// <summary>
    /// Adds a patch credit line to the menu's <c>Information</c> page, next to its neighbours.
    /// </summary>
    /// <remarks>
    /// It clones the page's own neighbouring text line rather than inventing one, so it is the
    /// game's font, size and colour: nothing new is loaded and nothing can go missing.
    /// </remarks>
    internal static class MenuCredit
    {
        internal const string Text = "Patched by Alex Vale and Sam Reed in collaboration with Bluefield Works";
        private const string ObjectName = "patch credit";

        private static bool subscribed;

        internal static void Install()
        {
            // Guards against adding the sceneLoaded handler more than once.
            if (subscribed)
            {
                return;
            }

            subscribed = true;

            // Every later scene is tried again. The name check below makes a repeat on the same
            // page do nothing.
            SceneManager.sceneLoaded += (scene, mode) => AddTo(scene);

            // sceneLoaded does not fire for a scene that is already loaded, so the current one is
            // handled here.
            AddTo(SceneManager.GetActiveScene());
        }

        private static void AddTo(Scene scene)
        {
            try
            {
                GameObject canvas = scene.GetRootGameObjects().FirstOrDefault(g => g.name == "Canvas");

                Transform page = canvas != null ? canvas.transform.Find("Information/Info") : null;

                if (page == null || page.Find(ObjectName) != null)
                {
                    return;
                }

                // Prefer the version line, but accept any neighbouring text of ours rather than none.
                Transform neighbour = page.Cast<Transform>()
                    .FirstOrDefault(t => t.name == "version info (1)" && t.GetComponent<TMPro.TextMeshProUGUI>())
                    ?? page.Cast<Transform>()
                        .FirstOrDefault(t => t.GetComponent<TMPro.TextMeshProUGUI>() &&
                                             !t.GetComponent<VersionDisplay>());

                if (neighbour == null)
                {
                    return;
                }

                // worldPositionStays false keeps the copy in the page's local layout, like its
                // siblings.
                GameObject copy = UnityEngine.Object.Instantiate(neighbour.gameObject, page, false);

                copy.name = ObjectName;
                // The clone inherits the neighbour's active state, which may be off.
                copy.SetActive(true);

                // At the bottom of the page rather than in the middle of the stack.
                copy.transform.SetAsLastSibling();

                // Only the text changes; the copy keeps all of the neighbour's other components.
                copy.GetComponent<TMPro.TextMeshProUGUI>().text = Text;
            }
            catch (Exception e)
            {
                // A missing credit line must not cost anyone the rest of the menu.
                Log.Warn("could not add the credit line to the Information page: " + e.Message);
            }
        }
    }
}
