using System.Collections;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain
{
    public sealed partial class LorviroTest : MonoBehaviour
    {
        // The object Init makes starts here on its first frame: the request's mode picks
        // the run. Vanilla and co-op start at once; play and the enemy checks wait for the local player's body.
        private void Start()
        {
            if (Vanilla) StartCoroutine(VanillaRun());
            else if (Coop) StartCoroutine(Joiner ? JoinerRun() : Run());
            else if (Play || TestEnemies != null) StartCoroutine(WithBody());
        }

        private IEnumerator WithBody()
        {
            LocalUser user;
            while ((user = LocalUserManager.GetFirstLocalUser()) == null || !user.cachedBody) yield return null;
            yield return Play ? PlayRun(user) : Run(user);
        }
    }
}
