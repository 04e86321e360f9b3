/*
 * Tracks the device location by registering itself with the Android LocationManager as a listener,
 * and uses a Xamarin.Forms page only to show an alert when setup fails. startLocationUpdate picks
 * the first enabled provider that meets high accuracy. It seeds the last location from the last
 * known fix and requests updates until stopLocationUpdate removes them. OnLocationChanged stores
 * each fix and the local time it arrived, and callers read both back through the getters.
 */
using Android.Content;
using Android.Locations;
using Android.OS;
using Torrivan.Droid;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Torrivan.Droid
{
	public class LocationHelper : Java.Lang.Object, ILocationListener
	{
        private Page m_pg;
        private LocationManager m_locmgr;
        private string m_locprovider;
        private Android.Locations.Location m_lastloc;
        private bool m_locchecking = false;
        /// <summary>
        /// Starts at tick 0, so callers can tell that no fix has arrived yet.
        /// </summary>
        private DateTime m_lastlocsent=new DateTime(0);
		
		public LocationHelper()
		{
		}
		
		public bool isLocationUpdating() {
			return m_locchecking;
		}
		
		public Android.Locations.Location getLastLocation() {
			return m_lastloc;
		}
        public DateTime getLastLocationSent() {
            return m_lastlocsent;
        }
		
		public bool startLocationUpdate(Page pg) {
            try {
                m_pg = pg;
                if (!m_locchecking) {
                    // The manager and provider are chosen only once. After a stop, a later start
                    // reuses them and skips the last-known-location seed.
                    if (m_locmgr == null) {
                        m_locmgr = (LocationManager)Android.App.Application.Context.GetSystemService(Context.LocationService);
                        var criteriaForLocationService = new Android.Locations.Criteria
                        {
                            Accuracy = Accuracy.High
                        };
                        IList<string> acceptableLocationProviders = m_locmgr.GetProviders(criteriaForLocationService, true);
                        if (acceptableLocationProviders.Any())
                        {
                            m_locprovider = acceptableLocationProviders.First();
                        }
                        else
                        {
                            m_locprovider = string.Empty;
                        }
						Android.Locations.Location loc = m_locmgr.GetLastKnownLocation(m_locprovider);
            			// A stored fix with a latitude or longitude of exactly 0 is treated as no
            			// fix.
            			if(loc != null && loc.Latitude != 0 && loc.Longitude != 0) {
             				OnLocationChanged(loc);
            			}
                    }
                    m_locmgr.RequestLocationUpdates(m_locprovider, 0, 0, this);
                    m_locchecking = true;
                }
            }
            catch (Exception e)
            {
                // Clearing the manager makes the next start select a provider again. m_locchecking
                // stays false, so the method returns false.
                m_locmgr = null;
                pg.DisplayAlert("Oops!!","We're unable to work out your current location. Please check your Location services is enabled in Settings.","Close");
            }
			return m_locchecking;
		}
		
		public void stopLocationUpdate() {
			if(m_locchecking) {
				if(m_locmgr != null) {
					m_locmgr.RemoveUpdates(this);
				}
				m_locchecking = false;
			}
		}



		public void OnLocationChanged(Android.Locations.Location loc)
		{
			m_lastloc = loc;
			// Records the time on arrival, not the fix's own timestamp.
			m_lastlocsent=DateTime.Now;
		}

		public void OnProviderDisabled(string provider)
		{

		}

		public void OnProviderEnabled(string provider)
		{

		}

		public void OnStatusChanged(string provider, Availability status, Bundle extras)
		{

		}
	}
}
