/*
 * Connects the driver to the Teslemetry service for one account token. Link tears down any earlier
 * session, then builds three connections and a single-threaded command queue, lists the account's
 * vehicles, opens the event stream and starts a polling thread that re-reads each car's data. A
 * generation counter is raised by each Link and each teardown, and every request, stream callback,
 * retry timer, poll and queued command captures its value; work whose captured value no longer
 * matches drops its result, so an old session cannot announce anything. Stream events, polls and
 * command replies all feed TeslaVehicle objects held in a VIN-keyed dictionary under one lock, and
 * then raise onUpdate or onAlert. When listing or opening the stream fails, discovery is retried
 * with a doubling delay, and retrying stops once the token has been refused.
 */
namespace SOLNOTEC.Devices
    {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Globalization;
    using System.Threading;
    using SOLNOTEC.BaseClass;
    using SOLNOTEC.Support;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    // =====================================================================
    // SOLNOTECTeslemetry
    // =====================================================================
    public class SOLNOTECTeslemetry : SOLNOTECBaseActions
        {
        /// <summary>
        /// Raised with a car and the text that the car's enter returned, after a stream event or
        /// a data read; it is not raised when enter returned null.
        /// </summary>
        public Action<TeslaVehicle, string> onAlert;

        // the account token and the Teslemetry API root
        private string accountToken = string.Empty;
        /// <summary>
        /// Read only through baseOrigin, which falls back to this same root when the value is blank
        /// and appends a trailing slash.
        /// </summary>
        private string apiRoot = "https://api.teslemetry.com";
        /// <summary>
        /// Timeout in seconds for the vehicle-list and stream connections; it is read when Link
        /// creates them, so a change applies from the next Link.
        /// </summary>
        private int secsTimeOut = 20;
        /// <summary>
        /// Timeout for the command connection, read only when Link creates it; by default it is
        /// five times the other connections' timeout.
        /// </summary>
        private int secsCommand = 100;
        /// <summary>
        /// Patience for the single token check in checkLogin, used both when linking its throwaway
        /// connection and as that connection's request timeout.
        /// </summary>
        private int secsCheck = 8;
        /// <summary>
        /// Passed to openStream as the idle seconds of the change stream.
        /// </summary>
        private int secsIdle = 600;

        // set when the server refused the token
        private bool refused;

        // three managed connections - one for the account (the vehicle list and the state
        // check), one for the commands and one for the stream
        private SOLNOTECHttp vehiclesHttp;
        /// <summary>
        /// Replaced under sync by Link and set to null by tearDown; command reads it under sync
        /// and only while its generation still matches.
        /// </summary>
        private SOLNOTECHttp commandHttp;
        /// <summary>
        /// Used only by connectStream, which fetches it under sync for the current generation.
        /// </summary>
        private SOLNOTECHttp streamHttp;

        // commands pass through here one at a time on their own thread
        private PCQueue<Action> commandQueue;

        /// <summary>
        /// Created at the end of a Link that is still current, and started with pollingSeconds
        /// (zero after construction); each timeout runs checkVehicles, which reports back through
        /// Succeeded or Failed.
        /// </summary>
        private SOLNOTECPolling pollingThread;
        /// <summary>
        /// Only one retry is pending at a time, because scheduleRetry disposes the previous timer
        /// before creating a new one and tearDown disposes it.
        /// </summary>
        private SOLNOTECTimer retryTimer;
        /// <summary>
        /// Guards cars, the connection and queue references, generation increments, retrySecs,
        /// listed and down. Network calls are made after it is released.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Serialises requests on the shared vehicle connection, so that listing and data reads
        /// from the stream, the polling thread and retries never overlap, and each caller reads
        /// Outcome and Status for its own request.
        /// </summary>
        private readonly object apiSync = new object();
        /// <summary>
        /// Serialises requests on the command connection; both the queue thread and a direct
        /// sendCommand call can reach command.
        /// </summary>
        private readonly object cmdSync = new object();

        /// <summary>
        /// VIN keys ignore letter case, so a VIN from the list and one from a stream event match.
        /// Cars are added but never removed; a car missing from a later list is marked offline
        /// instead.
        /// </summary>
        private Dictionary<string, TeslaVehicle> cars = new Dictionary<string, TeslaVehicle>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Delay in seconds for the next retry. It doubles with each scheduled retry up to 600 and
        /// is reset to 10 by Link and by every stream event: 10, 20, 40, 80, 160, 320, then 600
        /// from then on.
        /// </summary>
        private int retrySecs = 10;
        /// <summary>
        /// Set once the list has been read in this link, so later retries of discover only reopen
        /// the stream.
        /// </summary>
        private bool listed;
        /// <summary>
        /// True between driveDown and driveBack, so the loss and the return are each announced
        /// once.
        /// </summary>
        private bool down;
        /// <summary>
        /// Volatile so that threads comparing their captured value see increments without taking
        /// the lock; every increment is made under sync.
        /// </summary>
        private volatile int generation;

        /// <summary>
        /// Starts with pollingSeconds at zero, the value Link later hands to the polling thread.
        /// </summary>
        public SOLNOTECTeslemetry()
            {
            pollingSeconds = 0;
            }

        /// <summary>
        /// Read and trimmed when connections are created, so a new token takes effect only at the
        /// next Link. A blank token makes Link report an invalid token and stop.
        /// </summary>
        public string token
            {
            get { return accountToken; }
            set { accountToken = value; }
            }

        /// <summary>
        /// Trimmed and given a trailing slash by baseOrigin before any use.
        /// </summary>
        public string baseUrl
            {
            get { return apiRoot; }
            set { apiRoot = value; }
            }

        public int timeoutSeconds
            {
            get { return secsTimeOut; }
            set { secsTimeOut = value; }
            }

        public int commandSeconds
            {
            get { return secsCommand; }
            set { secsCommand = value; }
            }

        public int checkSeconds
            {
            get { return secsCheck; }
            set { secsCheck = value; }
            }

        public int idleSeconds
            {
            get { return secsIdle; }
            set { secsIdle = value; }
            }

        /// <summary>
        /// Set by reportHttp on a 401 or 403 and cleared by Link. While it is set, scheduleRetry
        /// does nothing, so automatic retries stay off until the next Link.
        /// </summary>
        public bool wasRefused
            {
            get { return refused; }
            }

        private void setRefused(bool b)
            {
            refused = b;
            }

        // the vehicles the account holds, keyed by their VIN. Snapshot copy for the caller's enumeration
        public Dictionary<string, TeslaVehicle> Devices
            {
            // Each read builds a new dictionary, so callers can enumerate it while the stream adds
            // cars; the TeslaVehicle objects inside are the ones the driver keeps updating.
            get
                {
                lock (sync)
                    return new Dictionary<string, TeslaVehicle>(cars, StringComparer.OrdinalIgnoreCase);
                }
            }

        // =================================================================
        // Console
        // =================================================================
        public void setConsole(Action<string> console)
            {
            // Also pushed to the three connections, the polling thread and every car held so far,
            // under sync so that Link cannot swap them halfway; cars added later take onConsole in
            // addVehicle.
            onConsole = console;
            onConsole?.Invoke("Entered setConsole()");

            lock (sync)
                {
                if (vehiclesHttp != null)
                    vehiclesHttp.onConsole = console;
                if (commandHttp != null)
                    commandHttp.onConsole = console;
                if (streamHttp != null)
                    streamHttp.onConsole = console;
                if (pollingThread != null)
                    pollingThread.onConsole = console;

                foreach (TeslaVehicle car in cars.Values)
                    car.onConsole = console;
                }
            }

        // =================================================================
        // checkLogin
        // True when the token is accepted, false when the server refuses it, null when it is unknown.
        //
        // checkSeconds
        // How long the one attempt is patient for
        // =================================================================
        public bool? checkLogin(string token)
            {
            // Uses a throwaway connection and the token argument, leaving the driver's own token,
            // connections and refused flag as they are.
            onConsole?.Invoke("Entered checkLogin()");

            try
                {
                // A blank token counts as refused, and no request is made.
                if (string.IsNullOrWhiteSpace(token))
                    return false;

                using (SOLNOTECHttp http = new SOLNOTECHttp(false, true))
                    {
                    http.onConsole = onConsole;
                    http.onException = null;

                    // When the connection cannot be linked, control falls through to the final
                    // null because nothing is known.
                    if (http.Link(baseOrigin, checkSeconds, "vehicles"))
                        {
                        http.TimeOut = checkSeconds;
                        http.AddBearerAuthentication(token.Trim());

                        // The vehicle list serves only as an authenticated request, and its body
                        // is not read.
                        http.getString("/api/1/vehicles", 1);

                        // No answer at all means unknown; an answered but refused outcome means
                        // the token is bad. Any other failure, such as a 500, gives null rather
                        // than false.
                        if (!http.Answered)
                            return null;

                        if (http.Outcome == HttpOutcome.Refused)
                            return false;

                        return http.Succeeded ? true : null;
                        }
                    }
                }
            catch (Exception e)
                {
                // An exception also ends in null, because the token's standing is still unknown.
                onException?.Invoke("Entered checkLogin()", e);
                }

            return null;
            }

        // =================================================================
        // Link
        // =================================================================
        public bool Link()
            {
            // Returns whether discovery succeeded; a failed discovery has already scheduled its
            // own retry.
            onConsole?.Invoke("Entered Link()");

            try
                {
                // Winds up the previous session first. That also raises generation, so the old
                // stream, timer, poll and queued commands drop their results.
                tearDown();

                int mygen;

                lock (sync)
                    {
                    // Raising it again under the lock gives this call a value of its own; every
                    // later step is compared against mygen.
                    generation++;
                    mygen = generation;

                    // The retry delay, the list and loss flags and the refusal are reset, so
                    // retries can run again for the new token.
                    retrySecs = 10;
                    listed = false;
                    down = false;
                    refused = false;

                    // the three managed connections the driver works through
                    vehiclesHttp = createHttp(timeoutSeconds);
                    // The command connection takes commandSeconds and the others timeoutSeconds;
                    // each carries the current token as a bearer header.
                    commandHttp = createHttp(commandSeconds);
                    streamHttp = createHttp(timeoutSeconds);

                    // every command passes through this one queue, one command at a time
                    commandQueue = new PCQueue<Action>("Telem CMDS Q", ThreadPriority.Normal, 100);
                    // Each dequeued action is one command call on the queue's thread, so commands
                    // run strictly in order; null items are skipped.
                    commandQueue.onDequeued = item => { if (item != null) item(); };
                    }

                Address = baseOrigin;

                // The connections and queue already exist, but with no token nothing is listed and
                // no polling thread is started.
                if (string.IsNullOrWhiteSpace(token))
                    {
                    onInvalidToken?.Invoke();
                    return false;
                    }

                // onBegin and onEnd bracket discovery, and the finally block raises onEnd even
                // when discover throws.
                onBegin?.Invoke();

                bool linked;
                try
                    {
                    linked = discover(mygen);
                    }
                finally
                    {
                    onEnd?.Invoke();
                    }

                // Set even when discovery failed, since a retry is then pending for this
                // generation.
                isLinked = true;

                lock (sync)
                    {
                    // When another Link or a Dispose ran during discovery, this stale call starts
                    // no polling thread.
                    if (mygen != generation)
                        return linked;

                    pollingThread = new SOLNOTECPolling();
                    pollingThread.onConsole = onConsole;
                    pollingThread.onException = onException;
                    // The poll carries mygen, so the thread from an earlier link cannot touch the
                    // current session.
                    pollingThread.onTimedout = () => checkVehicles(mygen);
                    pollingThread.Start(pollingSeconds);
                    }

                return linked;
                }
            catch (Exception e)
                {
                onException?.Invoke("Entered Link()", e);
                return false;
                }
            }

        // The API root, always ending in a slash
        private string baseOrigin
            {
            // Blank falls back to the default root. A value that already ends in a slash is kept,
            // and any other value gets one appended.
            get
                {
                onConsole?.Invoke("Entered baseOrigin with baseUrl: " + baseUrl);

                string s = string.IsNullOrWhiteSpace(baseUrl) ? "https://api.teslemetry.com" : baseUrl.Trim();
                return s.EndsWith("/") ? s : s + "/";
                }
            }

        // =================================================================
        // createHttp
        // One managed connection to the Teslemetry service
        //
        // timeOutSeconds
        // How long that one connection is patient for
        // =================================================================
        private SOLNOTECHttp createHttp(int timeOutSeconds)
            {
            // The outcome of Link is not checked here; later requests report through Outcome,
            // Answered and Status instead. A null token gives an empty bearer value.
            onConsole?.Invoke("Entered createHttp() with timeOutSeconds: " + timeOutSeconds);

            SOLNOTECHttp http = new SOLNOTECHttp(false, true) { onConsole = onConsole, onException = onException };

            http.Link(baseOrigin, timeOutSeconds, "vehicles");
            http.TimeOut = timeOutSeconds;
            http.AddBearerAuthentication((token ?? string.Empty).Trim());

            return http;
            }

        // discover
        // Finds the vehicles the token reaches, once, and then opens the stream
        private bool discover(int gen)
            {
            // Runs from Link and from retry timers; gen is the generation that asked for it.
            onConsole?.Invoke("Entered discover() for generation: " + gen);

            try
                {
                // A stale timer firing after a relink does nothing.
                if (gen != generation)
                    return false;

                // A retry after a successful listing goes straight to the stream.
                if (!listed)
                    {
                    if (!getVehicles(gen))
                        {
                        // The retry is skipped inside scheduleRetry when the listing set the
                        // refused flag.
                        scheduleRetry(gen);
                        return false;
                        }

                    listed = true;
                    }

                // A newer link during listing leaves the stream to that link, but this step still
                // reports the listing as done.
                if (gen != generation)
                    return true;

                connectStream(gen);
                return true;
                }
            catch (Exception e)
                {
                onException?.Invoke("Entered discover()", e);
                scheduleRetry(gen);
                return false;
                }
            }

        // =================================================================
        // getVehicles
        // The account's vehicles. No answer leaves the driver waiting and trying again
        // =================================================================
        private bool getVehicles(int gen)
            {
            // Returns true only for an Ok answer in the current generation. Any other outcome is
            // reported and marks the driver offline.
            onConsole?.Invoke("Entered getVehicles() for generation: " + gen);

            SOLNOTECHttp http;

            lock (sync)
                {
                // Only the current generation's connection is used; after a relink it is null and
                // the call gives up.
                http = gen == generation ? vehiclesHttp : null;
                }

            if (http == null)
                return false;

            JObject body;
            HttpOutcome outcome;
            int status;

            lock (apiSync)
                {
                // parse turns a non-JSON or empty body into null, and that is then read as an
                // empty list.
                body = parse(http.getString("/api/1/products", 1));
                outcome = http.Outcome;
                status = http.Status;

                if (!http.Succeeded)
                    onConsole?.Invoke("Entered getVehicles() with response: " + (http.Answered ? string.Format("status={0}", status) : http.NoAnswerReason));
                }

            if (gen != generation)
                return false;

            // Anything but Ok goes to reportHttp, where 401 or 403 also sets the refused flag and
            // so stops retries.
            if (outcome != HttpOutcome.Ok)
                {
                reportHttp(outcome, status, "Teslemetry");
                isOnline = false;
                return false;
                }

            isOnline = true;

            // A body without a results array is treated as holding no products.
            JArray results = (body?["results"] as JArray) ?? new JArray();

            HashSet<string> vins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (JObject product in results.OfType<JObject>())
                {
                if (gen != generation)
                    return false;

                string vin = TeslaVehicle.text(product["vin"]);

                // a product that is not a car has no VIN
                if (vin == null)
                    continue;

                // Collects every VIN in this listing, to find the held cars that are now missing.
                vins.Add(vin);

                // addVehicle also reads the car's data, so a listing makes one data request per
                // car, one after another under apiSync.
                addVehicle(
                    vin,
                    TeslaVehicle.text(product["display_name"]),
                    TeslaVehicle.text(product["state"]),
                    gen);
                }

            // Counts every product, including products that are not cars, so a list holding only
            // such products gives no warning but adds no cars.
            if (results.Count == 0)
                onError?.Invoke("Teslemetry reports no vehicles on the token this driver was given");

            // the cars Teslemetry no longer reports become unavailable, not removed
            List<TeslaVehicle> gone;

            // The missing cars are gathered under the lock and announced after it is released.
            lock (sync)
                {
                gone = cars.Values.Where(c => !vins.Contains(c.vin)).ToList();
                }

            // Each missing car is marked offline and announced on every listing in which it is
            // absent.
            foreach (TeslaVehicle car in gone)
                {
                car.enter(false);
                car.derive();
                onUpdate?.Invoke(car);
                }

            return true;
            }

        // =================================================================
        // addVehicle
        // Adds a car, or refreshes what is known of one already held.
        //
        // vin
        // The vehicle identification number
        //
        // name
        // The car's own name for itself
        //
        // state
        // The state the list reports for the car
        //
        // gen
        // The generation the caller is refreshing for. Nothing is announced on a stale answer
        // =================================================================
        private void addVehicle(string vin, string name, string state, int gen)
            {
            // Announces onAdd for a VIN seen for the first time and onUpdate otherwise, but only
            // if the generation is unchanged after the data read.
            onConsole?.Invoke("Entered addVehicle() for vin: " + vin + " " + name + " " + state);

            TeslaVehicle car;
            bool isNew;

            lock (sync)
                {
                // The lookup and the insertion share one lock, so two listings can never create
                // two cars for the same VIN.
                isNew = !cars.TryGetValue(vin, out car);

                if (isNew)
                    {
                    car = new TeslaVehicle(vin, name);
                    car.onConsole = onConsole;
                    // The car's own commands are routed through commandAsync and so through the
                    // queue.
                    car.applyHook = commandAsync;

                    cars[vin] = car;
                    }
                }

            // The listed state is applied before the data read, and the read does not ask the car
            // to wake.
            car.enter(state);
            ask(car, true, gen);

            // On a stale answer the car stays in the dictionary, but nothing is announced.
            if (gen != generation)
                return;

            if (isNew)
                onAdd?.Invoke(car);
            else
                onUpdate?.Invoke(car);
            }

        // =================================================================
        // Dispose
        // Winds the driver up - the threads, the stream and the connections all closed
        // =================================================================
        public override void Dispose()
            {
            // The cars stay held, so a later Link refreshes them with onUpdate instead of
            // announcing them again with onAdd.
            onConsole?.Invoke("Entered Dispose()");

            try
                {
                tearDown();
                isLinked = false;
                }
            catch (Exception e)
                {
                onException?.Invoke("Entered Dispose()", e);
                }
            }

        // =================================================================
        // tearDown
        // Drops the polling thread, the retry timer, the connections and the command queue,
        // so a further call works from a clean slate
        // =================================================================
        private void tearDown()
            {
            // The references are swapped out under sync, and the slow disposals happen after the
            // lock is released.
            onConsole?.Invoke("Entered tearDown()");

            // gathered while the lock is held so the queue and connections can be wound
            // up after it is let go
            PCQueue<Action> oldQueue;
            SOLNOTECHttp oldVehiclesHttp, oldCommandHttp, oldStreamHttp;

            lock (sync)
                {
                // Raised first, so that every in-flight request, stream callback and queued
                // command sees that its generation is stale.
                generation++;

                // The polling thread and the retry timer are disposed inside the lock, so neither
                // can be replaced halfway through.
                pollingThread?.Dispose();
                pollingThread = null;
                retryTimer?.Dispose();
                retryTimer = null;

                oldVehiclesHttp = vehiclesHttp;
                oldCommandHttp = commandHttp;
                oldStreamHttp = streamHttp;
                oldQueue = commandQueue;

                vehiclesHttp = null;
                commandHttp = null;
                streamHttp = null;
                commandQueue = null;
                }

            // The stream is closed first. Each connection's onException is cleared before
            // disposal, so errors raised while winding it up are not reported.
            foreach (SOLNOTECHttp http in new[] { oldStreamHttp, oldVehiclesHttp, oldCommandHttp })
                {
                if (http != null)
                    {
                    http.onException = null;
                    http.Dispose();
                    }
                }

            if (oldQueue != null)
                {
                // Commands still waiting in the queue are cleared, not run, before the queue is
                // stopped.
                oldQueue.Clear();
                oldQueue.Stop(false);
                }
            }

        // =================================================================
        // connectStream
        // Opens the change stream, handing each event to the parser and scheduling a retry
        // when it is lost
        //
        // gen
        // The generation the stream belongs to
        // =================================================================
        private void connectStream(int gen)
            {
            // The callbacks capture gen, so lines and losses from an old stream are dropped once
            // the driver relinks.
            onConsole?.Invoke("Entered connectStream() with gen: " + gen);

            SOLNOTECHttp http;

            lock (sync)
                {
                http = gen == generation ? streamHttp : null;
                }

            if (http == null)
                return;

            HttpOutcome outcome;
            int status;

            // Each stream line goes to parseLine, and its trailer and summary arguments are not
            // used; the end of the stream goes to lost.
            bool opened = http.openStream("/api/1/streaming",
            (line, trailer, summary) => parseLine(gen, line),
            s => lost(gen, s),
            idleSeconds,
            null);

            // a wind-up or a newer link leaves this attempt's answer to the attempt that replaced it
            if (gen != generation)
                return;

            // driveBack acts only when the driver had marked itself down, so a routine reopen
            // announces nothing.
            if (opened)
                {
                onConsole?.Invoke("Entered connectStream() with Tesla stream to Teslemetry back to normal");

                driveBack(gen);
                return;
                }

            status = http.Status;
            outcome = http.Outcome;

            onConsole?.Invoke("Entered connectStream() with response: " + (http.Answered ? string.Format("status={0}", status) : http.NoAnswerReason));

            // A 401 or 403 here also sets the refused flag, so the retry below is then skipped.
            reportHttp(outcome, status, "Tesla stream to Teslemetry");

            // Only no answer or a 5xx status marks every car unavailable; a 4xx is reported, but
            // the cars keep their state.
            if (outcome == HttpOutcome.NoAnswer || status >= 500)
                driveDown(gen);

            // The retry runs whether or not the cars were marked down.
            scheduleRetry(gen);
            }

        // =================================================================
        // driveDown
        // The service is lost - every car is left unavailable and announced that way, once
        //
        // gen
        // The generation this has been spotted at
        // =================================================================
        private void driveDown(int gen)
            {
            // Checking the flag and setting it under one lock means that concurrent failures
            // announce the loss once.
            onConsole?.Invoke("Entered driveDown() for generation: " + gen);

            List<TeslaVehicle> list;

            lock (sync)
                {
                if (gen != generation || down)
                    return;

                down = true;
                list = cars.Values.ToList();
                }

            // The cars are updated and announced outside the lock.
            isOnline = false;

            foreach (TeslaVehicle car in list)
                {
                car.enter(false);
                car.derive();
                onUpdate?.Invoke(car);
                }
            }

        // =================================================================
        // driveBack
        // The service is back after being lost - every car is asked for its state again
        // =================================================================
        private void driveBack(int gen)
            {
            // Does nothing unless driveDown ran in this same generation.
            onConsole?.Invoke("Entered driveBack() for generation: " + gen);

            List<TeslaVehicle> list;

            lock (sync)
                {
                if (gen != generation || !down)
                    return;

                down = false;
                list = cars.Values.ToList();
                }

            isOnline = true;

            bool answered;

            foreach (TeslaVehicle car in list)
                {
                if (gen != generation)
                    return;

                // Each car is read in turn without waking it, and the generation is checked before
                // and after each read.
                answered = ask(car, true, gen);

                if (gen != generation)
                    return;

                // A car whose read failed is still set online here, overriding the offline mark
                // that ask may have made, because the service itself is reachable again.
                if (!answered)
                    car.enter(true);

                car.derive();
                onUpdate?.Invoke(car);
                }
            }

        // =================================================================
        // lost
        // Called when the stream ends - a retry is scheduled
        //
        // gen
        // The generation the stream was meant for
        // =================================================================
        private void lost(int gen, string reason)
            {
            // Stale streams are ignored; otherwise a retry reopens the stream after the current
            // delay.
            onConsole?.Invoke(string.Format("Entered lost() with gen: {0} with reason: {1}", gen, reason));

            if (gen != generation)
                return;

            scheduleRetry(gen);
            }

        // =================================================================
        // parseLine
        // One event from the stream - the car's data and its state
        // =================================================================
        private void parseLine(int gen, string line)
            {
            // Errors in one event are reported and swallowed, so the stream keeps going.
            onConsole?.Invoke("Entered parseLine() with line: " + line);

            try
                {
                if (gen != generation)
                    return;

                lock (sync)
                    {
                    // Any event, even one for an unknown car, resets the retry delay to 10 because
                    // the stream is working.
                    retrySecs = 10;
                    }

                JObject body = parse(line);
                string vin = TeslaVehicle.text(body?["vin"]);

                // Events that do not parse or have no VIN are ignored.
                if (vin == null)
                    return;

                TeslaVehicle car;

                lock (sync)
                    {
                    cars.TryGetValue(vin, out car);
                    }

                // Cars appear only through listing; events for VINs not listed are dropped.
                if (car == null)
                    return;

                string alert = null;
                JObject data = body["data"] as JObject;

                DateTime created;
                // createdAt is read as UTC and converted to local time; a missing or unparseable
                // value gives a null time to enter.
                DateTime? time = DateTime.TryParse(TeslaVehicle.text(body["createdAt"]), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out created)
                    ? created.ToLocalTime()
                    : null;

                if (data != null)
                    alert = car.enter(data, time);

                // The state arrives either as a plain value or as an object that wraps it under
                // its own state field.
                JToken stateToken = body["state"];
                if (stateToken is JObject)
                    stateToken = stateToken["state"];

                string state = TeslaVehicle.text(stateToken);
                if (state != null)
                    car.enter(state);

                // An event with neither data nor state leaves the car untouched and unannounced.
                if (data == null && state == null)
                    return;

                car.enter(true);
                car.derive();

                if (gen != generation)
                    return;

                onUpdate?.Invoke(car);

                // The alert is raised after the update, so listeners already see the car's new
                // values.
                if (alert != null)
                    onAlert?.Invoke(car, alert);
                }
            catch (Exception e)
                {
                onException?.Invoke("Entered parseLine()", e);
                }
            }

        // =================================================================
        // scheduleRetry
        // Tries again shortly, waiting twice as long each time up to ten minutes
        //
        // gen
        // The generation that wants the retry
        // =================================================================
        private void scheduleRetry(int gen)
            {
            // A stale generation or a refused token schedules nothing.
            onConsole?.Invoke(string.Format("Entered scheduleRetry() for gen: {0} with wasRefused: {1}", gen, wasRefused));

            lock (sync)
                {
                if (gen != generation || wasRefused)
                    return;

                retryTimer?.Dispose();

                int wait = retrySecs;
                // The current delay is used now and the doubled value is kept for next time; for
                // example, with retrySecs at 320 this wait is 320 and the next is Math.Min(600,
                // 640) = 600.
                retrySecs = Math.Min(600, retrySecs * 2);

                // The timer runs discover with the same generation, so a Link in between makes it
                // a no-op.
                retryTimer = new SOLNOTECTimer(() => discover(gen), wait, false, false);
                }
            }

        // =================================================================
        // checkVehicles
        // The polling thread's time - every car is asked for its state, and the polling thread
        // told whether any answered
        // =================================================================
        private void checkVehicles(int gen)
            {
            // Exceptions are reported and swallowed; in that case the polling thread is told
            // neither Succeeded nor Failed.
            onConsole?.Invoke("Entered checkVehicles() for generation: " + gen);

            try
                {
                // copy for reading
                List<TeslaVehicle> list;

                lock (sync)
                    {
                    // A stale generation yields an empty list; the later thread lookup then
                    // returns before any report.
                    list = gen == generation ? cars.Values.ToList() : new List<TeslaVehicle>();
                    }

                bool wasAnswered = false;

                foreach (TeslaVehicle car in list)
                    {
                    if (gen != generation)
                        return;

                    // Every car is read and announced, even when its read failed, so offline marks
                    // reach listeners.
                    if (ask(car, true, gen))
                        wasAnswered = true;

                    car.derive();
                    onUpdate?.Invoke(car);
                    }

                SOLNOTECPolling thread;

                lock (sync)
                    {
                    thread = gen == generation ? pollingThread : null;
                    }

                if (thread == null)
                    return;

                // An account with no cars counts as success, and one car answering is enough;
                // Failed is reported only when every held car failed.
                if (wasAnswered || list.Count == 0)
                    thread.Succeeded();
                else
                    thread.Failed();
                }
            catch (Exception e)
                {
                onException?.Invoke("Entered checkVehicles()", e);
                }
            }

        // =================================================================
        // ask
        // Asks Teslemetry for one vehicle's latest data and feeds the answer in. A timeout
        // means the vehicle is waking, not that it is gone
        // =================================================================
        private bool ask(TeslaVehicle car, bool allowSleep, int gen)
            {
            // Returns true when the car answered or is waking. allowSleep true reads data without
            // waking the car; false adds wakeup=true, which command uses after a success.
            onConsole?.Invoke(string.Format("Entered ask() for car: {0} with allowSleep: {1}", car.vin, allowSleep));

            try
                {
                SOLNOTECHttp http;

                lock (sync)
                    {
                    http = gen == generation ? vehiclesHttp : null;
                    }

                // No connection means the generation changed, and the car is left as it was.
                if (http == null)
                    return false;

                JObject body;
                HttpOutcome outcome;
                int status;

                lock (apiSync)
                    {
                    // The request, the outcome and the status are read inside one apiSync section,
                    // so they belong to the same request.
                    body = parse(http.getString("/api/1/vehicles/" + car.vin + "/vehicle_data" + (allowSleep ? "" : "?wakeup=true"), 1));
                    outcome = http.Outcome;
                    status = http.Status;

                    if (!http.Succeeded)
                        onConsole?.Invoke("Entered ask() for car: " + car.vin + " with response: " + (http.Answered ? string.Format("status={0}", status) : http.NoAnswerReason));
                    }

                if (gen != generation)
                    return false;

                // An Ok answer hands its results object to the car; a body without results passes
                // null to enter.
                if (outcome == HttpOutcome.Ok)
                    {
                    car.enter(true);
                    string alert = car.enter(body?["results"] as JObject);
                    car.derive();

                    if (alert != null)
                        onAlert?.Invoke(car, alert);

                    return true;
                    }

                // A 408 counts as an answer: the car is online and only getting ready, and the
                // state is filled in only when none is known yet.
                if (status == 408)
                    {
                    // the car is just waking
                    car.enter(true);

                    if (car.state.Length == 0)
                        car.enter("waking");

                    car.derive();
                    return true;
                    }

                // No answer or a Later outcome marks the car offline quietly, with no error.
                if (outcome == HttpOutcome.NoAnswer || outcome == HttpOutcome.Later)
                    {
                    car.enter(false);
                    car.derive();
                    return false;
                    }

                // Other failures are reported; a 401 or 403 sets the refused flag.
                reportHttp(outcome, status, car.Name + " states");

                return false;
                }
            catch (Exception e)
                {
                onException?.Invoke("Entered ask() for " + car.vin, e);
                return false;
                }
            }

        // =================================================================
        // reportHttp
        // Works out what to make of a request Teslemetry has not answered properly and tells
        // the driver accordingly
        //
        // outcome
        // The outcome of the request
        //
        // statusCode
        // The HTTP status the response carried
        // =================================================================
        private void reportHttp(HttpOutcome outcome, int statusCode, string what)
            {
            // The what text names the request in the error messages.
            onConsole?.Invoke($"Entered reportHttp() outcome: {outcome}, statusCode: {statusCode}, what: {what}");

            // Both 401 and 403 stop automatic retries until the next Link.
            if (statusCode == 401 || statusCode == 403)
                setRefused(true);

            // Status is checked before outcome: 401, 402 and 403 each give their own report. Any
            // other status is reported only when the outcome is Failed, so a NoAnswer or Later
            // outcome reports nothing.
            if (statusCode == 401)
                onInvalidToken?.Invoke();
            else if (statusCode == 402)
                onError?.Invoke("Teslemetry need payment sorting before the account answers any more");
            else if (statusCode == 403)
                onError?.Invoke("Teslemetry will not let this driver use " + what + " - the token has no right to it");
            else if (outcome == HttpOutcome.Failed)
                onError?.Invoke($"The Teslemetry request for {what} was not answered properly (status {statusCode})");
            }

        // =================================================================
        // parse
        // Reads a body as a JSON object, or null where it is not one
        //
        // body
        // The raw response body a request gave
        // =================================================================
        public static JObject parse(string body)
            {
            // Blank, malformed or non-object bodies all give null; for example, a top-level array
            // such as [1] makes JObject.Parse throw and so returns null.
            if (string.IsNullOrWhiteSpace(body))
                return null;

            try
                {
                return JObject.Parse(body);
                }
            catch
                {
                return null;
                }
            }

        // =================================================================
        // commandAsync
        // Hands a command to the command queue, putting the previous value back where it cannot
        // be queued
        //
        // car
        // The vehicle the command is for
        //
        // id
        // The driver command
        //
        // value
        // The value to set it to
        //
        // prevFlag, prevValue
        // What the value was before it was changed
        // =================================================================
        private void commandAsync(TeslaVehicle car, string id, double value, bool? prevFlag, double? prevValue)
            {
            // gen is captured at enqueue time, so a command that runs after a relink restores the
            // value instead of sending.
            onConsole?.Invoke($"Entered commandAsync() for car: {car.vin}, id: {id}, value: {value}");

            PCQueue<Action> work;
            int gen;

            lock (sync)
                {
                work = commandQueue;
                gen = generation;
                }

            // With no queue (never linked, or wound up) or a refused enqueue, the previous value
            // is written back and the car is announced, so listeners see the value as it was.
            if (work == null || !work.TryEnqueue(() => command(car, id, value, prevFlag, prevValue, gen)))
                {
                onError?.Invoke("Unable to attempt " + car.Name + ", as the driver is not linked to the service");
                car.signal(id, prevFlag, prevValue);
                onUpdate?.Invoke(car);
                }
            }

        /// <summary>
        /// Runs the command on the caller's thread rather than the queue, and returns whether the
        /// car accepted it. The values that the car's out-parameter desired fills in are passed as
        /// the ones to restore on failure.
        /// </summary>
        public bool sendCommand(string vin, string id, double value = 0)
            {
            onConsole?.Invoke($"Entered sendCommand() for vin: {vin}, id: {id}, value: {value}");

            TeslaVehicle car;

            lock (sync)
                {
                // A null VIN is looked up as empty; an unknown VIN returns false with no request.
                cars.TryGetValue(vin ?? string.Empty, out car);
                }

            if (car == null)
                return false;

            // Read before the command is sent, so a failure puts back the values held at this
            // moment.
            car.desired(id, out bool? flag, out double? level);

            // Uses the current generation, so the stale check in command passes unless a relink
            // happens during the call.
            return command(car, id, value, flag, level, generation);
            }

        // =================================================================
        // command
        // Sends one command to the vehicle, putting the previous value back where it is refused.
        //
        // car
        // The vehicle the command is for
        //
        // id
        // The command being made
        //
        // value
        // The value of the command - zero/non-zero for the switched commands
        //
        // gen
        // The generation the command was queued in
        // =================================================================
        private bool command(TeslaVehicle car, string id, double value, bool? prevFlag, double? prevValue, int gen)
            {
            // Returns true only when the request succeeded and the car reported the result, or,
            // for wake, when the request alone succeeded. Every failure path after the switch
            // except a missing connection writes the previous value back and announces the car.
            onConsole?.Invoke($"Entered command() for vin: {car.vin}, id: {id}, value: {value}");

            try
                {
                // A command queued before a relink restores the car and sends nothing.
                if (gen != generation)
                    {
                    car.signal(id, prevFlag, prevValue);
                    onUpdate?.Invoke(car);
                    return false;
                    }

                JObject body = new JObject();
                string path;
                string what;

                // Each id maps to an endpoint, a text for messages and an optional body. For
                // switched ids, value 0 selects the off endpoint; for example, lock with 0 posts
                // door_unlock.
                switch (id)
                    {
                    case "start":
                        path = "charge_start";
                        what = "start charging";
                        break;

                    case "stop":
                        path = "charge_stop";
                        what = "stop charging";
                        break;

                    case "lock":
                        path = value != 0 ? "door_lock" : "door_unlock";
                        what = value != 0 ? "lock" : "unlock";
                        break;

                    case "climate":
                        path = value != 0 ? "auto_conditioning_start" : "auto_conditioning_stop";
                        what = value != 0 ? "start climate" : "stop climate";
                        break;

                    case "sentry":
                        path = "set_sentry_mode";
                        what = value != 0 ? "sentry on" : "sentry off";
                        body["on"] = value != 0;
                        break;

                    case "port":
                        path = value != 0 ? "charge_port_door_open" : "charge_port_door_close";
                        what = value != 0 ? "open charge port" : "close charge port";
                        break;

                    case "limit":
                        path = "set_charge_limit";
                        what = "set charge limit";
                        // The value is rounded to a whole percent: 79.6 gives 80, and Math.Round's
                        // default rounding to even makes 80.5 also give 80.
                        body["percent"] = (int)Math.Round(value);
                        break;

                    case "amps":
                        path = "set_charging_amps";
                        what = "set charging amps";
                        // Rounded in the same way to whole amps.
                        body["charging_amps"] = (int)Math.Round(value);
                        break;

                    case "temp":
                        // The car's toCelsius turns the value into the temperature sent, and the
                        // same figure goes to both seats.
                        double temp = car.toCelsius(value);
                        path = "set_temps";
                        what = "set temperature";
                        body["driver_temp"] = temp;
                        body["passenger_temp"] = temp;
                        break;

                    case "frunk":
                        path = "actuate_trunk";
                        what = "open front trunk";
                        body["which_trunk"] = "front";
                        break;

                    case "trunk":
                        path = "actuate_trunk";
                        what = "open rear trunk";
                        body["which_trunk"] = "rear";
                        break;

                    case "flash":
                        path = "flash_lights";
                        what = "flash lights";
                        break;

                    case "honk":
                        path = "honk_horn";
                        what = "honk";
                        break;

                    case "wake":
                        // A null path selects the wake_up endpoint, whose success needs no result
                        // flag in the reply.
                        path = null;
                        what = "wake";
                        break;

                    default:
                        // Unknown ids are rejected before any request is made.
                        onError?.Invoke("Entered command() with 'id' out of bounds " + id);
                        return false;
                    }

                SOLNOTECHttp http;

                lock (sync)
                    {
                    http = gen == generation ? commandHttp : null;
                    }

                // No connection means a relink happened after the stale check above.
                if (http == null)
                    return false;

                string url = path == null
                    ? "/api/1/vehicles/" + car.vin + "/wake_up"
                    : "/api/1/vehicles/" + car.vin + "/command/" + path;

                JObject reply;
                bool answered, succeeded;
                int status;
                string noAnswer;

                // a command is one request at a time
                lock (cmdSync)
                    {
                    // A body is always posted, as {} for commands with no parameters.
                    reply = parse(http.postString(url, body.ToString(Formatting.None), null, "vehicles"));
                    answered = http.Answered;
                    succeeded = http.Succeeded;
                    status = http.Status;
                    noAnswer = http.NoAnswerReason;
                    }

                if (gen != generation)
                    return false;

                JObject cmd = reply?["results"] as JObject;

                // Apart from wake, HTTP success alone is not enough: results.result must be true;
                // a 200 whose result is false takes the failure path with the car's reason.
                if (succeeded && (path == null || TeslaVehicle.flag(cmd?["result"]) == true))
                    {
                    onConsole?.Invoke("Entered command() for car: " + car.vin + " " + what + " command completed");

                    // A successful wake records the state answered.
                    if (path == null)
                        car.enter("answered");

                    // Unless the stream has reported for this car within 10, the data is read
                    // directly, asking the car to wake, so the command's effect shows.
                    if (!car.streamedWithin(10))
                        ask(car, false, gen);

                    car.derive();
                    onUpdate?.Invoke(car);
                    return true;
                    }

                // The reason the car gave wins; otherwise the reply's detail, then its error
                // field.
                string declined = TeslaVehicle.text(cmd?["reason"]);
                if (declined == null)
                    declined = TeslaVehicle.text(reply?["detail"]) ?? TeslaVehicle.text(reply?["error"]);

                // No answer and a 408 override any reason from the body; when no reason is found,
                // the status is quoted, for example status=500.
                if (!answered)
                    declined = noAnswer;
                else if (status == 408)
                    declined = "Tesla sent no answer to the command at all";
                else if (declined == null)
                    declined = string.Format("status={0}", status);

                onError?.Invoke("Unable to attempt " + car.Name + " " + what + ": " + declined);

                // Only onInvalidToken is raised here; the refused flag is not set on this path.
                if (status == 401)
                    onInvalidToken?.Invoke();

                // The car is put back to the value held before the command, then announced.
                car.signal(id, prevFlag, prevValue);
                onUpdate?.Invoke(car);
                return false;
                }
            catch (Exception e)
                {
                onException?.Invoke($"Entered command() with {car.vin} {id}", e);
                // An exception also restores the previous value, so a command that fails partway
                // leaves no changed value behind.
                car.signal(id, prevFlag, prevValue);
                onUpdate?.Invoke(car);
                return false;
                }
            }
        }
    }
