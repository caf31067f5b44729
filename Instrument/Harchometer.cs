/*
 * Drives the instrument through connection and measurement. Three ADeviceFinder workers form a
 * chain driven by their events: the finder searches, the connector opens the device and loads
 * detector parameters, and the checker polls while the state is Ready; a failure at any step goes
 * back to the finder. Start stops the checker and begins a background or activity measurement,
 * GetMeasurement adds each new spectrum to the detector totals, and Stop hands control back to the
 * checker. Init must run before GetActivity, as it builds the Calculations object.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using System.Globalization;

using ExchangeLibrary;
using Pm1406Library;

using DataLogger;

namespace Instrument
{
    public enum Estate
    {
        EstateNone, EstateBkg, EstateActivity, EstateReady
    }

    public interface IHarch
    {
        Estate State { get; }

        string Serial { get; }
        uint TimeCurrent { get; }
        uint TimeMax { get; }
        double BkgValueK { set; }
        double BkgValue { get; }
        double BkgTime { get; }
        double BkgPrevious { get; }
        double ScreeningLevel { get; }
        double MinDetect { get; }
        DateTime StartedTime { get; }

        double Density { get; set; }

        void Close();
        void Start(Estate state);
        void Stop();

        void Init(MySettings mySettings);
        bool IsComplete();
        void GetMeasurement();
        double GetCps(MeasValue type = MeasValue.MeasValueCs137);
        double GetActivity(MeasValue type = MeasValue.MeasValueCs137);

        void StoreSpectrumToFile(string filename);

        List<uint> ROI { get; }
        uint[] Spectrum { get; }
        uint[] BkgSpectrum { get; }
    };

    public class Harchometer: IHarch
    {
        private readonly ExchangeChannel _exchange;
        private readonly Pm1406Lib _hardware;

        private readonly DeviceFinder _finder;
        private readonly DeviceConnector _connector;
        private readonly DeviceChecker _checker;

        /// <summary>
        /// Measurement length from ScreeningTime, compared with the detector's summed spectrum
        /// time.
        /// </summary>
        private uint _processTime;

        private Estate _state;
        private DateTime _startedTime;

        public Harchometer()
        {
            Logger.MakeLog = false;
            _state = Estate.EstateNone;

            _exchange = new ExchangeChannel();
            _hardware = new Pm1406Lib(_exchange);

            _finder = new DeviceFinder(OnFound, _exchange, _hardware);
            _connector = new DeviceConnector(OnConnect, _exchange, _hardware);
            _checker = new DeviceChecker(OnCheck, _exchange, _hardware);

            _detector = new Detector(_hardware);

            // Searching starts as soon as the object is built.
            StartProcess(_finder, true);
        }

        /// <summary>
        /// Set once by Close; read without the lock as a quick exit and again under it before any
        /// start.
        /// </summary>
        private volatile bool _waitstop;
        private readonly object _waitstopLock = new object();

        private void StartProcess(ADeviceFinder process, bool bInit = true)
        {
            if ((process == null) || _waitstop)
                return;

            // A helper thread is needed because the handlers calling this run on a finder's own
            // worker thread: Start would see that thread still alive and start nothing, so the
            // helper first waits for it to end.
            Thread thrWaitStop = new Thread(() =>
                                                {
                                                    process.WaitFor();
                                                    lock (_waitstopLock)
                                                    {
                                                        if (!_waitstop)
                                                            process.Start(bInit);
                                                    }
                                                })
                                     {
                                         Name = ToString()
                                     };
            thrWaitStop.Start();
        }

        private void OnFound(object sender, FinderEventArgs e)
        {
            Logger.Store(ToString() + "." + MethodBase.GetCurrentMethod().Name);
            Logger.Store("Device found: " + e.Found.ToString(CultureInfo.InvariantCulture));

            // Serial and calibration are dropped on every search result, so OnConnect loads them
            // again through ReadParams.
            _detector.ClearData();

            if (!e.Found)
            {
                _state = Estate.EstateNone;
                // bInit false keeps the time of the last poll, so the next search comes 5 seconds
                // after the previous one instead of at once.
                StartProcess(_finder, false);
                return;
            }

            StartProcess(_connector, true);
        }

        private void OnConnect(object sender, FinderEventArgs e)
        {
            Logger.Store(ToString() + "." + MethodBase.GetCurrentMethod().Name);
            Logger.Store("Connected: " + e.Found.ToString(CultureInfo.InvariantCulture));

            if (!e.Found)
            {
                _state = Estate.EstateNone;
                StartProcess(_finder, true);
                return;
            }
            try
            {
                // A failure here is treated like a failed connection and goes back to searching.
                _detector.ReadParams();
            }
            catch
            {
                _state = Estate.EstateNone;
                StartProcess(_finder, true);
                return;
            }
            _state = Estate.EstateReady;
            StartProcess(_checker, true);
        }

        private void OnCheck(object sender, FinderEventArgs e)
        {
            if (e.Found)
            {
                // Reported every 5 seconds while connected; the checker is stopped during a
                // measurement, so this does not overwrite EstateBkg or EstateActivity.
                _state = Estate.EstateReady;
                return;
            }
            Logger.Store(ToString() + "." + MethodBase.GetCurrentMethod().Name);
            Logger.Store("Device was lost");
            _state = Estate.EstateNone;
            StartProcess(_finder, true);
        }

        #region IHarch Members

        public Estate State
        {
            get { return _state; }
        }

        public string Serial
        {
            get { return _detector.Serial; }
        }

        public uint TimeCurrent
        {
            get { return _detector.TimeStorage; }
        }

        public uint TimeMax
        {
            get { return _processTime; }
        }

        public double BkgValueK { private get;set; }
        public double BkgValue { get; private set; }
        public double BkgTime { get; private set; }
        public double BkgPrevious { get; private set; }
        public double ScreeningLevel { get; private set; }
        public double MinDetect { get; private set; }
        public uint[] BkgSpectrum { get; private set; }

        public DateTime StartedTime
        {
            get { return _startedTime; }
        }

        public double Density { get;set; }

        /// <summary>
        /// Stops the threads; a helper thread already inside StartProcess starts nothing after this.
        /// </summary>
        public void Close()
        {
            lock (_waitstopLock)
                _waitstop = true;

            _checker.Stop();
            _connector.Stop();
            _finder.Stop();
        }

        public void Start(Estate state)
        {
            // Allowed only from Ready, and only into a background or activity measurement.
            if ((_state != Estate.EstateReady) ||
                (state != Estate.EstateBkg && state != Estate.EstateActivity))
            {
                throw new Exception();
            }
            _checker.Stop();
            // Waiting for the checker to end keeps its handler from setting the state back to
            // Ready after the state is set below.
            _checker.WaitFor();

            _detector.StartMeasurement();
            _state = state;
            _startedTime = DateTime.Now;

            // Keeps the background value in force before this run as BkgPrevious.
            if (state == Estate.EstateBkg)
            {
                BkgPrevious = BkgValue;
            }
        }

        public void Stop()
        {
            _checker.Stop();
            _checker.WaitFor();

            // The state returns to Ready only when the restarted checker's first poll, which runs
            // at once, succeeds.
            StartProcess(_checker, true);
        }

        private readonly Detector _detector;

        public void Init(MySettings mySettings)
        {
            _detector.EnergyRangeForCps[MeasValue.MeasValueCs137] = new[] { mySettings.WindowLoCs, mySettings.WindowHiCs };
            _detector.EnergyRangeForCps[MeasValue.MeasValueK40] = new[] { mySettings.WindowLoK, mySettings.WindowHiK };
            _processTime = mySettings.ScreeningTime;
            BkgValue = mySettings.BkgValueCs;
            BkgValueK = mySettings.BkgValueK;
            BkgTime = mySettings.BkgTime;
            BkgPrevious = mySettings.PreviousBkgValue;
            ScreeningLevel = mySettings.ScreeningLevel;
            MinDetect = mySettings.MinDetect;
            BkgSpectrum = mySettings.BkgSpectrum;

            _calculations = new Calculations(mySettings, _detector.AdjustValues);
        }

        public bool IsComplete()
        {
            // Both values are in spectrum time units; with the default ScreeningTime of 5400 the
            // run is complete once the summed times reach 5400.
            return TimeCurrent >= _processTime;
        }

        public void GetMeasurement()
        {
            if ((_state != Estate.EstateBkg) && (_state != Estate.EstateActivity))
            {
                throw new Exception();
            }
            // Polled during a measurement; each call adds the counts gathered since the previous
            // call.
            _detector.ProcessSpectrum();
        }

        public double GetCps(MeasValue type = MeasValue.MeasValueCs137)
        {
            return _detector.GetCps(type);
        }

        private Calculations _calculations;

        public double GetActivity(MeasValue type = MeasValue.MeasValueCs137)
        {
            // Both rates are passed whatever the type, as the Cs-137 result may take off part of
            // the K-40 rate.
            return _calculations.Activity(type, Density, _detector.GetCps(MeasValue.MeasValueCs137), _detector.GetCps(MeasValue.MeasValueK40));
        }

        public void StoreSpectrumToFile(string filename)
        {
            _detector.WriteSpectrum(filename);
        }

        public List<uint> ROI
        {
            get
            {
                try
                {
                    return _detector.GetWindowChannels();
                }
                catch
                {
                    return null;
                }
            }
        }

        public uint[] Spectrum
        {
            get { return _detector.GetSpectrumData(); }
        }

        #endregion
    }
}
