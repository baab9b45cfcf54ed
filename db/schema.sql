-- Schema of the covenant library on PostgreSQL, which stands in for the Oracle server.
-- Loaded after stubs/oracle.sql. Every table of a business object holds the columns of its
-- Column properties; names, states and log rows of all objects live in OBJECTNAME, OBJECTSTATE
-- and OBJECTLOG, keyed by the object id.

-- One sequence gives the ids of every table, so that an id alone names an object.
CREATE SEQUENCE SEQ_ID;

CREATE TABLE UNIT (
    IDUNIT bigint PRIMARY KEY,
    CODE varchar NOT NULL,
    VALIDFROM timestamp,
    VALIDTO timestamp,
    IDPLACE bigint
);

CREATE TABLE SCALE (
    IDSCALE bigint PRIMARY KEY,
    CODE varchar NOT NULL,
    VALIDFROM timestamp,
    VALIDTO timestamp,
    IDPLACE bigint
);

CREATE TABLE COVENANT (
    IDCOVENANT bigint PRIMARY KEY,
    CODE varchar NOT NULL,
    NAME varchar,
    VALIDFROM timestamp,
    VALIDTO timestamp,
    IDUNIT bigint,
    ISSTANDARD varchar(1),
    DESCRIPTION varchar,
    EXPRESSION varchar,
    DOUBLEENTRYACC varchar(1),
    IDTEMPLATE bigint,
    IDPLACE bigint
);

CREATE TABLE COVENANTSET (
    IDCOVENANTSET bigint PRIMARY KEY,
    CODE varchar NOT NULL,
    NAME varchar,
    VALIDFROM timestamp,
    VALIDTO timestamp,
    IDPARTNER bigint,
    EWS varchar,
    REVIEW varchar,
    BUSINESSYEARSTART timestamp,
    IDFREQUENCY bigint,
    ACCOUNTINGINTERVAL bigint,
    ULTIM varchar,
    ULTIMACCOUNTINGINTERVAL bigint,
    IDSEGMENT bigint,
    IDDATATEMPLATE bigint,
    IDAM bigint,
    IDPLACE bigint
);

CREATE TABLE COVENANTINSET (
    IDCOVENANTINSET bigint PRIMARY KEY,
    NAME varchar,
    VALIDFROM timestamp,
    VALIDTO timestamp,
    IDCOVENANTSET bigint,
    IDCOVENANT bigint,
    IDOPERATOR bigint,
    BOUNDARYVALUE numeric,
    IDCURRENCY bigint,
    IDUNIT bigint,
    IDSCALE bigint,
    IDCHECKFREQUENCY bigint,
    CHECKDATE timestamp,
    NOTE varchar,
    DESCRIPTION varchar,
    INCLUDE varchar(1),
    ISINTERNAL varchar(1),
    IDPLACE bigint
);

CREATE TABLE COVENANTSETCHECK (
    IDCOVENANTSETCHECK bigint PRIMARY KEY,
    IDCOVENANTSET bigint,
    IDDATA bigint,
    FULFILS varchar(1),
    FULFILSINFREQUENCY varchar(1),
    IDAPPROVER bigint,
    APPROVEDATE timestamp,
    IDPLACE bigint
);

CREATE TABLE COVENANTCHECK (
    IDCOVENANTCHECK bigint PRIMARY KEY,
    IDCOVENANTSETCHECK bigint,
    IDCOVENANTINSET bigint,
    EVALUATEDVALUE numeric,
    EVALUATEDVALUEDIFF numeric,
    IDOPERATOR bigint,
    BOUNDARYVALUE numeric,
    INCLUDEINCALCULATION varchar(1),
    FULFILS varchar(1),
    FULFILSINFREQUENCY varchar(1),
    CHECKLOG varchar,
    IDPLACE bigint
);

-- Code list: operators, check frequencies and states.
CREATE TABLE LIST (
    IDLIST bigint PRIMARY KEY,
    CODE varchar NOT NULL UNIQUE,
    IDPLACE bigint
);

CREATE TABLE ID_ROLETYPE (
    IDROLETYPE bigint PRIMARY KEY DEFAULT nextval('SEQ_ID'),
    CODE varchar NOT NULL,
    RELATIONSHIPTYPE varchar NOT NULL
);

-- Relationship of the objects ID0 and ID1 in a role type.
CREATE TABLE ID_RELATIONSHIPROLE (
    IDRELATIONSHIPROLE bigint PRIMARY KEY DEFAULT nextval('SEQ_ID'),
    ID0 bigint NOT NULL,
    ID1 bigint NOT NULL,
    IDROLETYPE bigint NOT NULL,
    VALIDFROM timestamp,
    VALIDTO timestamp
);

CREATE TABLE OBJECTNAME (
    IDOBJECT bigint,
    CODELANGUAGE varchar,
    NAME varchar,
    IDUSER bigint,
    PRIMARY KEY (IDOBJECT, CODELANGUAGE)
);

CREATE TABLE OBJECTSTATE (
    IDOBJECT bigint PRIMARY KEY,
    IDSTATE bigint
);

CREATE TABLE OBJECTLOG (
    IDLOG bigint PRIMARY KEY DEFAULT nextval('SEQ_ID'),
    IDOBJECT bigint,
    ENTITY varchar,
    LOGTEXT varchar,
    NOTE varchar,
    IDUSER bigint,
    LOGDATE timestamp
);

CREATE FUNCTION GETOBJECTNAME(aIdObject bigint, aCodeLanguage text) RETURNS varchar
    LANGUAGE sql STABLE AS $$
    SELECT NAME FROM OBJECTNAME WHERE IDOBJECT = aIdObject AND CODELANGUAGE = aCodeLanguage $$;

CREATE FUNCTION GETOBJECTSTATECODE(aIdObject bigint) RETURNS varchar
    LANGUAGE sql STABLE AS $$
    SELECT l.CODE FROM OBJECTSTATE s JOIN LIST l ON l.IDLIST = s.IDSTATE WHERE s.IDOBJECT = aIdObject $$;

CREATE FUNCTION GETOBJECTSTATENAME(aIdObject bigint, aCodeLanguage text) RETURNS varchar
    LANGUAGE sql STABLE AS $$
    SELECT GETOBJECTNAME(s.IDSTATE, aCodeLanguage) FROM OBJECTSTATE s WHERE s.IDOBJECT = aIdObject $$;

-- Moves the covenant set from the partner to its successor.
CREATE SCHEMA PAC_PARTNER_FUSION;
CREATE PROCEDURE PAC_PARTNER_FUSION.FusionByCovenantSet(aIdCovenantSet bigint, aIdPartner bigint, aIdSuccessor bigint)
    LANGUAGE sql AS $$
    UPDATE COVENANTSET SET IDPARTNER = aIdSuccessor WHERE IDCOVENANTSET = aIdCovenantSet AND IDPARTNER = aIdPartner $$;

-- Reference rows with their names.
WITH v (CODE, NAME) AS (VALUES
    ('LESS', '<'), ('LESS_EQUAL', '<='), ('EQUAL', '='), ('NOT_EQUAL', '<>'),
    ('GREATER_EQUAL', '>='), ('GREATER', '>'),
    ('CHECKFREQ_EXACT', 'Exact date'), ('CHECKFREQ_MONTHLY', 'Monthly'),
    ('CHECKFREQ_QUARTERLY', 'Quarterly'), ('CHECKFREQ_HALFYEARLY', 'Half-yearly'),
    ('CHECKFREQ_ANNUAL', 'Annual'), ('CHECKFREQ_SEASON', 'Season'),
    ('INPROCESS', 'In process'), ('FINISHED', 'Finished'), ('CANCELED', 'Canceled')),
l AS (INSERT INTO LIST (IDLIST, CODE) SELECT nextval('SEQ_ID'), CODE FROM v RETURNING IDLIST, CODE)
INSERT INTO OBJECTNAME (IDOBJECT, CODELANGUAGE, NAME) SELECT l.IDLIST, 'EN', v.NAME FROM l JOIN v ON v.CODE = l.CODE;

INSERT INTO ID_ROLETYPE (CODE, RELATIONSHIPTYPE) VALUES ('COVENANT_SEGMENT', 'SEGMENT'), ('NEW_VERSION', 'VERSIONING');
