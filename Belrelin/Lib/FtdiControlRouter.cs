/*
 * Routes power and FTDI pin commands for one device to one of two back ends, chosen by a stored
 * router type. Callers resolve the instance, call set_router_type, then call power_on, power_off
 * or ftdi_pin_control with a device id. Each of those calls checks the type first. The CLib path
 * returns whatever the CLib call reports. The other path looks the device up through FtdiHelper
 * and turns any exception into a logged warning and a false result.
 */
using System;
using Belrelin.DI;
using Belrelin.Common;
using Belrelin.Exceptions;

namespace Belrelin.Lib
{
    /// <summary>
    /// Used to decide which path to control ftdi pins(in this case just to control to power, reset & mode pins of chip)
    /// </summary>
    public class FtdiControlRouter
    {
        /// <summary>
        /// Returns the object DIMgr holds for this type, so a router type set on it applies
        /// wherever DIMgr hands out that same object.
        /// </summary>
        public static FtdiControlRouter Resolve()
        {
            return DIMgr.get<FtdiControlRouter>();
        }

        /// <summary>
        /// Starts as NotSet, and each public operation throws until set_router_type stores another
        /// value.
        /// </summary>
        private FtdiControlRouterType _router_type = FtdiControlRouterType.NotSet;
        public virtual void set_router_type(FtdiControlRouterType router_type)
        {
            _router_type = router_type;
        }

        private void ensure_router_type_set()
        {
            // Guard shared by all three operations: NecessaryStepMissException signals that
            // set_router_type was not called first.
            if (_router_type == FtdiControlRouterType.NotSet)
            {
                throw new NecessaryStepMissException("Call Before calling the router function, please set the router's type.");
            }
        }

        public virtual bool power_on(UInt16 devid)
        {
            ensure_router_type_set();

            // Any set value other than CLib takes the FTD2xx branch; NotSet was already rejected
            // above.
            if (_router_type == FtdiControlRouterType.CLib)
            {
                MPLoggerService.LOG(devid).Info("Start OpenOCD power on process");
                return CLib.Resolve().FtdiPowerOn(devid);
            }
            else
            {
                MPLoggerService.LOG(devid).Info("Start FTD2xx dll power on process");
                try
                {
                    FtdiHelper helper = new FtdiHelper();
                    // The device is looked up by devid as its DLB serial, and a failure here or in
                    // power_on lands in the catch below.
                    DlbDevice device = helper.find_device_by_dlb_serial(devid);
                    device.power_on();
                }
                catch (Exception ex)
                {
                    MPLoggerService.LOG(devid).Warn("Power on by FTD2xx dll failed: " + ex.Message);
                    MPLoggerService.LOG(devid).Debug(ex.StackTrace);
                    return false;
                }
                return true;
            }
        }

        public virtual bool power_off(UInt16 devid)
        {
            ensure_router_type_set();

            if (_router_type == FtdiControlRouterType.CLib)
            {
                MPLoggerService.LOG(devid).Info("Start OpenOCD power off process");
                return CLib.Resolve().FtdiPowerOff(devid);
            }
            else
            {
                MPLoggerService.LOG(devid).Info("Start FTD2xx dll power off process");
                try
                {
                    FtdiHelper helper = new FtdiHelper();
                    DlbDevice device = helper.find_device_by_dlb_serial(devid);
                    device.power_off();
                }
                catch (Exception ex)
                {
                    MPLoggerService.LOG(devid).Warn("Power off by FTD2xx dll failed: " + ex.Message);
                    MPLoggerService.LOG(devid).Debug(ex.StackTrace);
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// has_power_before_control reaches only the CLib call; the FTD2xx branch passes just
        /// control_flow to DlbDevice.ftdi_control.
        /// </summary>
        public virtual bool ftdi_pin_control(UInt16 devid, string control_flow, bool has_power_before_control)
        {
            ensure_router_type_set();

            if (_router_type == FtdiControlRouterType.CLib)
            {
                MPLoggerService.LOG(devid).Info("Start OpenOCD ftdi pins control process");
                return CLib.Resolve().FtdiPinControl(devid, control_flow, has_power_before_control);
            }
            else
            {
                MPLoggerService.LOG(devid).Info("Start FTD2xx dll ftdi pins control process");
                try
                {
                    FtdiHelper helper = new FtdiHelper();
                    DlbDevice device = helper.find_device_by_dlb_serial(devid);
                    device.ftdi_control(control_flow);
                }
                catch (Exception ex)
                {
                    MPLoggerService.LOG(devid).Warn("Control FTDI pins by FTD2xx dll failed: " + ex.Message);
                    MPLoggerService.LOG(devid).Debug(ex.StackTrace);
                    return false;
                }
                return true;
            }
        }
    }
}
