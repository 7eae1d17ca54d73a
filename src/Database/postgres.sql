-- Reporting database acrweb (PostgreSQL): one table a patient file element, report indexes, DROP_INDEXES() and DELETE_PATIENTS(patid).

CREATE TABLE public."PATIENT" (id text PRIMARY KEY);
CREATE TABLE public."ADDRESS" (id text, patient_id text NOT NULL);
CREATE TABLE public."CONTACT" (id text, patient_id text NOT NULL);
CREATE TABLE public."ENCOUNTER" (id text, patient_id text NOT NULL);
CREATE TABLE public."ENCOUNTER_EVENT" (id text, patient_id text NOT NULL);
CREATE TABLE public."EVENT" (id text, patient_id text NOT NULL);
CREATE TABLE public."IMMUNISATION" (id text, patient_id text NOT NULL);
CREATE TABLE public."LOCATION" (id text, patient_id text NOT NULL);
CREATE TABLE public."ORGANISATION" (id text, patient_id text NOT NULL);
CREATE TABLE public."PATIENT_CARER_DETAILS" (id text, patient_id text NOT NULL);
CREATE TABLE public."PERSON" (id text, patient_id text NOT NULL);
CREATE TABLE public."PERSON_ADDRESS" (id text, patient_id text NOT NULL);
CREATE TABLE public."PRESCRIPTION" (id text, patient_id text NOT NULL);
CREATE TABLE public."PROBLEM" (id text, patient_id text NOT NULL);
CREATE TABLE public."PROBLEM_EVENT" (id text, patient_id text NOT NULL);
CREATE TABLE public."REFERRAL" (id text, patient_id text NOT NULL);
CREATE TABLE public."REGISTRATION_HISTORY" (id text, patient_id text NOT NULL);
CREATE TABLE public."STAFF" (id text, patient_id text NOT NULL);

-- Report indexes: DoWork drops them before loading.
CREATE INDEX rpt_address ON public."ADDRESS" (patient_id);
CREATE INDEX rpt_contact ON public."CONTACT" (patient_id);
CREATE INDEX rpt_encounter ON public."ENCOUNTER" (patient_id);
CREATE INDEX rpt_encounter_event ON public."ENCOUNTER_EVENT" (patient_id);
CREATE INDEX rpt_event ON public."EVENT" (patient_id);
CREATE INDEX rpt_immunisation ON public."IMMUNISATION" (patient_id);
CREATE INDEX rpt_location ON public."LOCATION" (patient_id);
CREATE INDEX rpt_organisation ON public."ORGANISATION" (patient_id);
CREATE INDEX rpt_patient_carer_details ON public."PATIENT_CARER_DETAILS" (patient_id);
CREATE INDEX rpt_person ON public."PERSON" (patient_id);
CREATE INDEX rpt_person_address ON public."PERSON_ADDRESS" (patient_id);
CREATE INDEX rpt_prescription ON public."PRESCRIPTION" (patient_id);
CREATE INDEX rpt_problem ON public."PROBLEM" (patient_id);
CREATE INDEX rpt_problem_event ON public."PROBLEM_EVENT" (patient_id);
CREATE INDEX rpt_referral ON public."REFERRAL" (patient_id);
CREATE INDEX rpt_registration_history ON public."REGISTRATION_HISTORY" (patient_id);
CREATE INDEX rpt_staff ON public."STAFF" (patient_id);

-- Drops one report index a call and returns its name; empty text when none is left.
CREATE FUNCTION DROP_INDEXES() RETURNS text AS $$
DECLARE
    index_name text;
BEGIN
    SELECT indexname INTO index_name FROM pg_indexes WHERE schemaname = 'public' AND indexname LIKE 'rpt\_%' LIMIT 1;
    IF index_name IS NULL THEN
        RETURN '';
    END IF;
    EXECUTE 'DROP INDEX public.' || quote_ident(index_name);
    RETURN index_name;
END
$$ LANGUAGE plpgsql;

-- Deletes the patient's rows from every table.
CREATE FUNCTION DELETE_PATIENTS(patid text) RETURNS void AS $$
BEGIN
    DELETE FROM public."PATIENT" WHERE id = patid;
    DELETE FROM public."ADDRESS" WHERE patient_id = patid;
    DELETE FROM public."CONTACT" WHERE patient_id = patid;
    DELETE FROM public."ENCOUNTER" WHERE patient_id = patid;
    DELETE FROM public."ENCOUNTER_EVENT" WHERE patient_id = patid;
    DELETE FROM public."EVENT" WHERE patient_id = patid;
    DELETE FROM public."IMMUNISATION" WHERE patient_id = patid;
    DELETE FROM public."LOCATION" WHERE patient_id = patid;
    DELETE FROM public."ORGANISATION" WHERE patient_id = patid;
    DELETE FROM public."PATIENT_CARER_DETAILS" WHERE patient_id = patid;
    DELETE FROM public."PERSON" WHERE patient_id = patid;
    DELETE FROM public."PERSON_ADDRESS" WHERE patient_id = patid;
    DELETE FROM public."PRESCRIPTION" WHERE patient_id = patid;
    DELETE FROM public."PROBLEM" WHERE patient_id = patid;
    DELETE FROM public."PROBLEM_EVENT" WHERE patient_id = patid;
    DELETE FROM public."REFERRAL" WHERE patient_id = patid;
    DELETE FROM public."REGISTRATION_HISTORY" WHERE patient_id = patid;
    DELETE FROM public."STAFF" WHERE patient_id = patid;
END
$$ LANGUAGE plpgsql;
