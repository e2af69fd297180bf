/*
 * Keeps a Fireplace lit by turning on its infinite-fuel flag and writing its maximum fuel into the
 * networked object data. The refresh runs in Awake, again in Start, and then every two seconds
 * from Update.
 */
using UnityEngine;

namespace NomadTent
{
    /// <summary>
    /// Ensures campfire fuel is always full while the fireplace is active.
    /// </summary>
    public class TentLightFuelKeeper : MonoBehaviour
    {
        private Fireplace _fireplace;
        private ZNetView _znv;
        private float _timer;

        private void Awake()
        {
            _fireplace = GetComponent<Fireplace>();
            // The ZNetView may sit on a parent object, so the lookup falls back to the parent.
            _znv = GetComponent<ZNetView>() ?? GetComponentInParent<ZNetView>();
            ApplyFullInfiniteFuel();
        }

        private void Start()
        {
            ApplyFullInfiniteFuel();
        }

        private void Update()
        {
            _timer += Time.deltaTime;
            if (_timer >= 2f)
            {
                // The timer resets to zero rather than subtracting two seconds, so any overshoot
                // past the interval is dropped.
                _timer = 0f;
                ApplyFullInfiniteFuel();
            }
        }

        /// <summary>
        /// Sets infinite fuel so the flame never goes out.
        /// </summary>
        public void ApplyFullInfiniteFuel()
        {
            if (_fireplace != null)
            {
                _fireplace.m_infiniteFuel = true;
                if (_znv != null && _znv.IsValid())
                {
                    // This instance claims ownership on every refresh, before the fuel value is
                    // written.
                    _znv.ClaimOwnership();
                    _znv.GetZDO().Set(ZDOVars.s_fuel, _fireplace.m_maxFuel);
                }
            }
        }
    }
}
