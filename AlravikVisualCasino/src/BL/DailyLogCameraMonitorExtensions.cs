/*
 * Converts daily log link rows into plain Camera or Monitor objects carrying only the GUID and
 * name, in the same order as the input. Each result list is created with capacity equal to the
 * input count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalnoBex.Data;
using System.Data.Common;
namespace Alravik.VisualCasino.BL
{
	public static class DailyLogCameraMonitorExtensions
	{
		/// <summary>
		/// Builds new Camera objects instead of returning the link rows, so changes to the results
		/// do not affect the input links.
		/// </summary>
		public static List<Camera> ToCameraList(this List<DailyLogCamera> dailyLogCameras)
		{
			List<Camera> cameras = new List<Camera>(dailyLogCameras.Count);
			foreach (DailyLogCamera camera in dailyLogCameras)
			{
				Camera cam = new Camera();
				cam.CameraGUID = camera.CameraGuid;
				cam.CameraName = camera.CameraName;

				cameras.Add(cam);
			}

			return cameras;
		}

		public static List<Monitor> ToMonitorList(this List<DailyLogMonitor> dailyLogMonitors)
		{
			List<Monitor> monitors = new List<Monitor>(dailyLogMonitors.Count);
			foreach (DailyLogMonitor monitor in dailyLogMonitors)
			{
				Monitor mon = new Monitor();
				mon.MonitorGUID = monitor.MonitorGuid;
				mon.MonitorName = monitor.MonitorName;                
				monitors.Add(mon);
			}

			return monitors;
		}
	}
}
