// STAND-IN for the NOAH 4 module SDK, Himsa.Noah.Modules (NOAH and its SDK cannot be had here):
// only the types and members the CyvoVia module uses, working on the shared NoahStore.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;
using Himsa.Noah.Modules.StandIn;

namespace Himsa.Noah.Modules
{
    public enum ConnectRes
    {
        NO_ERROR,
        MODULE_ALREADY_RUNNING,
        MODULE_NOT_REGISTERED,
        ANOTHER_MODULE_RUNNED,
        MODULE_IN_DIFFERENT_CATEGORY
    }

    public enum SwitchPatientRes
    {
        NO_ERROR,
        MODULE_NOT_WORK_FOR_NETWORK_USER,
        PATIENT_LOCKED,
        NOT_MODAL,
        MANY_MODULES_ACTIVE,
        PATIENT_ALREADY_SWITCH,
        EMPTY_PATIENTS_LIST
    }

    public enum NotificationType
    {
        NOTIFY_NOAH_DISCONNECT,
        NOTIFY_MODULE_DISABLED,
        NOTIFY_PATIENT_CHANGED,
        NOTIFY_SWITCH_PATIENT_CANCELED,
        NOTIFY_NOAH_SERVER_CONNECTION_LOST,
        NOTIFY_NOAH_SERVER_CONNECTION_DOWN,
        NOTIFY_NOAH_SERVER_CONNECTION_RESTORED
    }

    public enum FastViewDataFormat
    {
        JPEG
    }

    public class NotifyEventArgs : EventArgs
    {
        public NotificationType Notification { get; set; }
    }

    /// <summary>
    /// Nothing in this stub calls these methods, and Connect ignores the handler it is given; NOAH
    /// calls them to ask the module before it switches the patient or disconnects the module.
    /// </summary>
    public interface ICallbackHandler
    {
        bool CanSwitchPatient();
        bool AcceptToDisconnect();
    }

    public sealed class EventPublisher
    {
        /// <summary>
        /// Nothing in this stub raises Notify, so a module gets no notifications, such as a patient
        /// change or NOAH disconnecting; NOAH raises it for these events.
        /// </summary>
        public event EventHandler<NotifyEventArgs> Notify;
    }

    public sealed class LaunchInfo
    {
        public bool Print { get; set; }
        /// <summary>Set when NOAH launched the module.</summary>
        public int? ModuleId { get; set; }
        /// <summary>The existing action NOAH asks the module to show; null for none.</summary>
        public Action Action { get; set; }
    }

    public class DataType
    {
        public short Code { get; set; }
        public short Format { get; set; }
        public short FormatExt { get; set; }
    }

    public class FastView
    {
        public byte[] Data { get; set; }
        public FastViewDataFormat Format { get; set; }
    }

    public class Action
    {
        public int Id { get; set; }
        public string Description { get; set; }
        public DateTime ActionGroup { get; set; }
        public DateTime CreateDate { get; set; }
        public DataType DataType { get; set; }
        public int ModuleId { get; set; }
        /// <summary>The data, base64, as the store keeps it.</summary>
        public string PublicData { get; set; }
        public string PrivateData { get; set; }
        public string FastViewJpeg { get; set; }

        public void SetPublicData(byte[] data) { PublicData = Convert.ToBase64String(data); }
        public byte[] GetPublicData() { return PublicData == null ? null : Convert.FromBase64String(PublicData); }
        public void SetPrivateData(byte[] data) { PrivateData = Convert.ToBase64String(data); }
        public byte[] GetPrivateData() { return PrivateData == null ? null : Convert.FromBase64String(PrivateData); }

        public void SetFastView(FastView view)
        {
            if (view == null || view.Data == null || view.Data.Length < 3 || view.Data[0] != 0xFF || view.Data[1] != 0xD8)
                throw new ArgumentException("The fast view is not a JPEG image.");
            FastViewJpeg = Convert.ToBase64String(view.Data);
        }

        /// <summary>NOAH takes measurement data only as well-formed XML.</summary>
        public void ValidateData()
        {
            var data = GetPublicData();
            if (data == null || data.Length == 0) throw new InvalidOperationException("The action has no data.");
            new XmlDocument().LoadXml(Encoding.UTF8.GetString(data).TrimStart('\uFEFF'));
        }
    }

    /// <summary>A session's actions; Add stores a new action in NOAH and returns its id.</summary>
    public sealed class ActionList : IEnumerable<Action>
    {
        readonly Session _session;

        internal ActionList(Session session) { _session = session; }

        public int Add(Action action)
        {
            return NoahStore.Change(data =>
            {
                var patient = data.Patients.FirstOrDefault(p => p.Id == _session.PatientId);
                if (patient == null) throw new InvalidOperationException("The session's patient is no longer in NOAH.");
                var session = patient.Sessions.FirstOrDefault(s => s.Id == _session.Id && s.Id != 0);
                if (session == null)
                {
                    session = new Session { Id = data.NextSessionId++, PatientId = patient.Id, Date = _session.Date };
                    patient.Sessions.Add(session);
                    _session.Id = session.Id;
                }
                action.Id = data.NextActionId++;
                action.CreateDate = DateTime.UtcNow;
                action.ModuleId = data.Connection == null ? 0 : data.Connection.ModuleId;
                session.StoredActions.Add(action);
                _session.StoredActions.Add(action);
                return action.Id;
            });
        }

        public IEnumerator<Action> GetEnumerator() => _session.StoredActions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Session
    {
        public int Id { get; set; }
        public int PatientId { get; set; }
        public DateTime Date { get; set; }
        public List<Action> StoredActions { get; set; } = new List<Action>();

        [ScriptIgnore]
        public ActionList Actions => new ActionList(this);
    }

    public class Patient
    {
        public int Id { get; set; }
        public Guid Guid { get; set; }
        public string Number { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public DateTime BirthDate { get; set; }
        public int Gender { get; set; }
        public string Title { get; set; }
        public string Salutation { get; set; }
        public string MiddleName { get; set; }
        public string SSNumber { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string Address3 { get; set; }
        public string City { get; set; }
        public string Province { get; set; }
        public string PostalCode { get; set; }
        public string Country { get; set; }
        public string HomeTelephone { get; set; }
        public string WorkTelephone { get; set; }
        public string MobileTelephone { get; set; }
        public string Email { get; set; }
        public string Physician { get; set; }
        public string Referral { get; set; }
        public string Insurance1 { get; set; }
        public string Insurance2 { get; set; }
        public string Other1 { get; set; }
        public string Other2 { get; set; }
        public int Active { get; set; } = 1;
        public DateTime CreateDate { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>The identifications modules put on the patient (PutInfoByPatientID).</summary>
        public List<string> Stamps { get; set; } = new List<string>();
        public List<Session> Sessions { get; set; } = new List<Session>();
    }

    public sealed class ModuleAPI : IDisposable
    {
        readonly string _token = Guid.NewGuid().ToString("N");
        readonly int _processId = Process.GetCurrentProcess().Id;
        bool _connected;

        public EventPublisher EventPublisher { get; } = new EventPublisher();
        /// <summary>
        /// Both values are fixed in this stub, where NOAH takes them from its own settings.
        /// </summary>
        public bool EditOldActionsAllowed => true;
        public int LanguageId => 9;

        /// <summary>What NOAH handed this process when it launched it; null when NOAH did not launch it.</summary>
        public LaunchInfo GetLaunchInfo()
        {
            return NoahStore.Read(data =>
            {
                var launch = data.Launch;
                if (launch == null || launch.Token != Environment.GetEnvironmentVariable(PendingLaunch.LaunchTokenVariable)) return null;
                return new LaunchInfo
                {
                    Print = launch.Print,
                    ModuleId = launch.ModuleId,
                    Action = data.Patients.SelectMany(p => p.Sessions).SelectMany(s => s.StoredActions).FirstOrDefault(a => a.Id == launch.ActionId)
                };
            });
        }

        /// <summary>
        /// The print and notifications arguments are ignored in this stub, and the handler is only
        /// kept by the caller.
        /// </summary>
        public ConnectRes Connect(int moduleId, ICallbackHandler handler, bool print, bool notifications)
        {
            return NoahStore.Change(data =>
            {
                if (!data.Modules.Any(m => m.ManufacturerId * 65536 + m.ManufacturerModuleId == moduleId))
                    return ConnectRes.MODULE_NOT_REGISTERED;
                var held = data.Connection;
                if (held != null && NoahStore.IsAlive(held.ProcessId))
                    return held.ModuleId == moduleId ? ConnectRes.MODULE_ALREADY_RUNNING : ConnectRes.ANOTHER_MODULE_RUNNED;
                data.Connection = new ModuleConnection { ModuleId = moduleId, ProcessId = _processId, Token = _token };
                _connected = true;
                return ConnectRes.NO_ERROR;
            });
        }

        public void Disconnect()
        {
            if (!_connected) return;
            NoahStore.Change(data =>
            {
                if (data.Connection != null && data.Connection.Token == _token) data.Connection = null;
                return 0;
            });
            _connected = false;
        }

        public void Dispose() => Disconnect();

        public Patient CurrentPatient => NoahStore.Read(data => data.Selected);

        /// <summary>Marks the selected patient with an identification.</summary>
        public bool PutInfoByPatientID(string info)
        {
            return NoahStore.Change(data =>
            {
                var patient = data.Selected;
                if (patient == null) return false;
                if (!patient.Stamps.Contains(info)) patient.Stamps.Add(info);
                return true;
            });
        }

        public bool GetPatientIDsByInfo(string info, out int[] ids)
        {
            ids = NoahStore.Read(data => data.Patients.Where(p => p.Stamps.Contains(info)).Select(p => p.Id).ToArray());
            return ids.Length > 0;
        }

        /// <summary>
        /// In this stub the switch returns only NO_ERROR or EMPTY_PATIENTS_LIST, and both out
        /// values are always 0; NOAH can also refuse the switch with the other SwitchPatientRes
        /// values, such as PATIENT_LOCKED.
        /// </summary>
        public SwitchPatientRes SetPatientByInfo(int[] ids, out int bounceResult, out int lockedByUserId)
        {
            bounceResult = 0;
            lockedByUserId = 0;
            return NoahStore.Change(data =>
            {
                var patient = data.Patients.FirstOrDefault(p => ids != null && ids.Contains(p.Id));
                if (patient == null) return SwitchPatientRes.EMPTY_PATIENTS_LIST;
                data.SelectedPatientId = patient.Id;
                return SwitchPatientRes.NO_ERROR;
            });
        }

        /// <summary>The actions NOAH handed this module at launch.</summary>
        public IEnumerable ActionCollection
        {
            get
            {
                var launch = GetLaunchInfo();
                return launch != null && launch.Action != null ? new[] { launch.Action } : new Action[0];
            }
        }

        /// <summary>Today's session of the selected patient; made in NOAH when the first action is added.</summary>
        public Session CurrentSession
        {
            get
            {
                var patient = CurrentPatient;
                if (patient == null) return null;
                return patient.Sessions.FirstOrDefault(s => s.Date.Date == DateTime.UtcNow.Date)
                    ?? new Session { PatientId = patient.Id, Date = DateTime.SpecifyKind(DateTime.UtcNow.Date, DateTimeKind.Utc) };
            }
        }
    }

    /// <summary>NOAH's list of installed modules.</summary>
    public sealed class Registration : IDisposable
    {
        public class DataType
        {
            public int DataTypeCode { get; set; }
            public int DataFmtStd { get; set; }
        }

        public class ModuleAlias
        {
            public short ManufacturerId { get; set; }
            public short ModuleId { get; set; }
        }

        /// <summary>False when the module is registered already.</summary>
        public bool RegisterModule(RegistrationData data)
        {
            return NoahStore.Change(store =>
            {
                if (store.Modules.Any(m => m.ManufacturerId == data.ManufacturerId && m.ManufacturerModuleId == data.ManufacturerModuleId))
                    return false;
                store.Modules.Add(data);
                return true;
            });
        }

        public bool UnRegisterModule(int manufacturerId, int moduleId)
        {
            return NoahStore.Change(store => store.Modules.RemoveAll(m => m.ManufacturerId == manufacturerId && m.ManufacturerModuleId == moduleId) > 0);
        }

        public void Dispose() { }
    }

    public class RegistrationData : IDisposable
    {
        public int ManufacturerId { get; set; }
        public int ManufacturerModuleId { get; set; }
        public string ModuleName { get; set; }
        public int ModuleCategory { get; set; }
        public string ExePath { get; set; }
        public string ButtonDLLPath { get; set; }
        public string HelpPath { get; set; }
        public string PrintHandler { get; set; }
        public bool Show { get; set; }
        public List<Registration.DataType> ActionMake { get; set; }
        public List<Registration.DataType> ActionShow { get; set; }
        public object Protocols { get; set; }
        public string IMCServer { get; set; }
        public List<Registration.ModuleAlias> ModuleAlias { get; set; }
        public string UninstallCmd { get; set; }
        public string Version { get; set; }

        public void Dispose() { }
    }
}

// Namespaces the module imports; nothing from them is used.
namespace Noah { public static class NoahNamespace { } }
namespace NoahModule { public static class NoahModuleNamespace { } }
namespace HearingInstrumentManufacturer.HearingTest { public static class HearingTestNamespace { } }
namespace Resources_Noah { public static class ResourcesNamespace { } }
