/*
 * Holds the relative REST paths and the request and reply shapes for setting up log source types,
 * property discovery profiles and log sources on a remote event API. Each path constant shares its
 * name with a request body class. LogSource, GetDsmEditor, SyslogErrorMessage and their nested
 * types describe the replies. Property names are lower-case with underscores, so a serializer that
 * writes names unchanged produces the JSON field names directly, and renaming a property changes
 * the wire format.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public class SyslogApiPath
    {
        /// <summary>
        /// The paths are static, so no instance is needed to read them; this constructor does
        /// nothing.
        /// </summary>
        public SyslogApiPath()
        {

        }

        /// <summary>
        /// Each path starts with a slash and carries no host, so a base address must be put in
        /// front of it before use.
        /// </summary>
        public static readonly string CreateDsmEditorPath = "/api/config/event_sources/log_source_management/log_source_types";
        public static readonly string ConfigDsmEditorPropertyPath = "/api/config/event_sources/property_discovery_profiles" ;
        public static readonly string CreateLogSourcesPath = "/api/config/event_sources/log_source_management/log_sources";
    }

    public class CreateDsmEditor
    {
        /// <summary>
        /// custom and name are get-only with fixed initial values, so every body sends the same two
        /// values; only supported_language_ids can be set by a caller.
        /// </summary>
        public bool custom { get; } = true;
        public string name { get; } = "LansaRa Security Center";
        /// <summary>
        /// Starts empty, so languages can be added directly and an unfilled body sends an empty
        /// array rather than null.
        /// </summary>
        public System.Collections.Generic.List<int> supported_language_ids { get; set; } = new System.Collections.Generic.List<int>();
    }

    public class ConfigDsmEditorProperty
    {
        public bool active { get; set; } = true;
        public bool use_for_rule_engine { get; set; } = true;
        /// <summary>
        /// Has no default, so it goes out as null unless set; log_source_type_id goes out as 0
        /// unless set.
        /// </summary>
        public string property_discovery_type { get; set; }
        public int log_source_type_id { get; set; }
    }

    public class CreateLogSources
    {
        /// <summary>
        /// description, coalesce_events, store_event_payload, target_event_collector_id,
        /// protocol_type_id and name are get-only, so every body sends their fixed values;
        /// protocol_type_id has no initializer and always goes out as 0.
        /// </summary>
        public string description { get; } = "LansaRa Security Center";
        public int credibility { get; set; }
        public System.Collections.Generic.List<ProtocolParameter> protocol_parameters { get; set; } = new System.Collections.Generic.List<ProtocolParameter>();
        public bool coalesce_events { get; } = true;
        public bool enabled { get; set; } = true;
        public bool store_event_payload { get; } = true;
        public int target_event_collector_id { get; } = 7;
        public int protocol_type_id { get; }
        public int type_id { get; set; }
        /// <summary>
        /// language_id starts at 1, while credibility and type_id start at 0 unless a caller sets
        /// them.
        /// </summary>
        public int language_id { get; set; } = 1;
        public string name { get; } = "LansaRa Security Center Log Sources";
        public bool requires_deploy { get; set; } = true;
    }

    /// <summary>
    /// One name, id and value parameter of a log source, used both in the CreateLogSources body and
    /// in the LogSource reply.
    /// </summary>
    public class ProtocolParameter
    {
        public string name { get; set; }
        public int id { get; set; }
        public string value { get; set; }
    }

    public class HttpResponseValue
    {
        public int code { get; set; }
        public string message { get; set; }
    }

    /// <summary>
    /// Error reply shape: a top-level code, description and message, with the HTTP status code and
    /// text nested in http_response.
    /// </summary>
    public class SyslogErrorMessage
    {
        public HttpResponseValue http_response { get; set; }
        public int code { get; set; }
        public string description { get; set; }
        public string message { get; set; }
    }

    /// <summary>
    /// Status of a log source; messages is typed object, so any JSON value deserializes into it.
    /// </summary>
    public class Status
    {
        public int last_updated { get; set; }
        public object messages { get; set; }
        public string status { get; set; }
    }

    public class LogSource
    {
        /// <summary>
        /// Fields typed object accept any JSON value, including null, without a fixed shape.
        /// </summary>
        public object sending_ip { get; set; }
        /// <summary>
        /// The @ escapes the C# keyword, so the property is still named internal on the wire.
        /// </summary>
        public bool @internal { get; set; }
        public string description { get; set; }
        public bool coalesce_events { get; set; }
        public bool enabled { get; set; }
        public int average_eps { get; set; }
        public System.Collections.Generic.List<int> group_ids { get; set; }
        public int credibility { get; set; }
        public int id { get; set; }
        public bool store_event_payload { get; set; }
        public int target_event_collector_id { get; set; }
        public int protocol_type_id { get; set; }
        public System.Collections.Generic.List<ProtocolParameter> protocol_parameters { get; set; } = new System.Collections.Generic.List<ProtocolParameter>();
        public int language_id { get; set; }
        public object creation_date { get; set; }
        public object wincollect_external_destination_ids { get; set; }
        public object log_source_extension_id { get; set; }
        public string name { get; set; }
        public object modified_date { get; set; }
        public bool auto_discovered { get; set; }
        public int type_id { get; set; }
        public object last_event_time { get; set; }
        public bool requires_deploy { get; set; }
        public bool gateway { get; set; }
        public object wincollect_internal_destination_id { get; set; }
        public Status status { get; set; }
    }

    public class ProtocolType
    {
        public int protocol_id { get; set; }
        public bool documented { get; set; }
    }

    /// <summary>
    /// Reply describing one log source type: its id, name, version, supported language ids and the
    /// protocol types it offers.
    /// </summary>
    public class GetDsmEditor
    {
        public System.Collections.Generic.List<int> supported_language_ids { get; set; }
        public bool @internal { get; set; }
        public int log_source_extension_id { get; set; }
        public System.Collections.Generic.List<ProtocolType> protocol_types { get; set; }
        public bool custom { get; set; }
        public string name { get; set; }
        public int id { get; set; }
        public string version { get; set; }
    }
}
