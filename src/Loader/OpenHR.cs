/*
 * Maps the OpenHR XML of one patient file onto objects through XmlSerializer. Each repeated child
 * element of OpenHR becomes an array of a row class. Every row class gets only id and patient_id
 * from OpenHRItem, so any other child elements of a row are not read. The single patient element
 * supplies the patient's id.
 */
using System.Xml.Serialization;

namespace Evmeria.ACS.Loader.EvmeriaNormal
{
    /// <summary>
    /// One patient's extract: the root element OpenHR of a patient file
    /// </summary>
    public class OpenHR
    {
        /// <summary>
        /// An unnamed XmlElement makes each address element a direct child of OpenHR, with no
        /// wrapping element, and takes the element name from the property name.
        /// </summary>
        [XmlElement] public OpenHRAddress[] address { get; set; }
        [XmlElement] public OpenHRContact[] contact { get; set; }
        [XmlElement] public OpenHREncounter[] encounter { get; set; }
        [XmlElement] public OpenHREncounterEvent[] encounter_event { get; set; }
        /// <summary>
        /// The element name event is a C# keyword, so the property is named Event and the element
        /// name is given explicitly.
        /// </summary>
        [XmlElement("event")] public OpenHREvent[] Event { get; set; }
        [XmlElement] public OpenHRImmunisation[] immunisation { get; set; }
        [XmlElement] public OpenHRLocation[] location { get; set; }
        [XmlElement] public OpenHROrganisation[] organisation { get; set; }
        /// <summary>
        /// Without XmlElement this is a single object read from the element named patient.
        /// </summary>
        public OpenHRPatient patient { get; set; }
        [XmlElement] public OpenHRPatientCarerDetails[] patient_carer_details { get; set; }
        [XmlElement] public OpenHRPerson[] person { get; set; }
        [XmlElement] public OpenHRPersonAddress[] person_address { get; set; }
        [XmlElement] public OpenHRPrescription[] prescription { get; set; }
        [XmlElement] public OpenHRProblem[] problem { get; set; }
        [XmlElement] public OpenHRProblemEvent[] problem_event { get; set; }
        [XmlElement] public OpenHRReferral[] referral { get; set; }
        [XmlElement] public OpenHRRegistrationHistory[] registration_history { get; set; }
        [XmlElement] public OpenHRStaff[] staff { get; set; }
    }

    public class OpenHRPatient
    {
        public string id { get; set; }
    }

    /// <summary>
    /// A row that belongs to one patient
    /// </summary>
    public class OpenHRItem
    {
        /// <summary>
        /// Both values are read as element text, for example
        /// &lt;patient_id&gt;P1&lt;/patient_id&gt;. A row without that element leaves patient_id
        /// null.
        /// </summary>
        public string id { get; set; }
        public string patient_id { get; set; }
    }

    /// <summary>
    /// These classes add no members. Only the element type of each array differs between them.
    /// </summary>
    public class OpenHRAddress : OpenHRItem { }
    public class OpenHRContact : OpenHRItem { }
    public class OpenHREncounter : OpenHRItem { }
    public class OpenHREncounterEvent : OpenHRItem { }
    public class OpenHREvent : OpenHRItem { }
    public class OpenHRImmunisation : OpenHRItem { }
    public class OpenHRLocation : OpenHRItem { }
    public class OpenHROrganisation : OpenHRItem { }
    public class OpenHRPatientCarerDetails : OpenHRItem { }
    public class OpenHRPerson : OpenHRItem { }
    public class OpenHRPersonAddress : OpenHRItem { }
    public class OpenHRPrescription : OpenHRItem { }
    public class OpenHRProblem : OpenHRItem { }
    public class OpenHRProblemEvent : OpenHRItem { }
    public class OpenHRReferral : OpenHRItem { }
    public class OpenHRRegistrationHistory : OpenHRItem { }
    public class OpenHRStaff : OpenHRItem { }
}
