-- Stand-in for SQL Server: the projects database as the other program leaves it, before cxnHost's upgrades,
-- and the alcInfo database, on PostgreSQL. Recreates both:
--   psql -h localhost -U postgres -v db=cxn -f stubs/cxn.sql
\set ON_ERROR_STOP 1
SET client_min_messages = warning;
DROP DATABASE IF EXISTS :"db" WITH (FORCE);
CREATE DATABASE :"db";
DROP DATABASE IF EXISTS "alcInfo" WITH (FORCE);
CREATE DATABASE "alcInfo";

\c "alcInfo"
CREATE TABLE alcUserLogins (UserGID uuid NOT NULL, LoginTime timestamp NOT NULL DEFAULT now());

\c :"db"
CREATE SCHEMA dbo;
ALTER DATABASE :"db" SET search_path = dbo, public;
SET search_path = dbo, public;

-- What SQL Server has and PostgreSQL lacks.
CREATE DOMAIN uniqueidentifier AS uuid;
CREATE DOMAIN ntext AS text;
CREATE FUNCTION newid() RETURNS uuid AS 'SELECT gen_random_uuid()' LANGUAGE sql;
CREATE FUNCTION isnull(anycompatible, anycompatible) RETURNS anycompatible AS 'SELECT coalesce($1, $2)' LANGUAGE sql;

CREATE TABLE alcDBStatus (DBVersion varchar(20) NOT NULL, DBVersionEXN int NOT NULL);
INSERT INTO alcDBStatus VALUES ('1.184', 1);

CREATE TABLE alcTMTrees (ObjGID uuid PRIMARY KEY, ObjType varchar(10) NOT NULL, ObjParentGID uuid NOT NULL,
	ObjTreeRootGID uuid NOT NULL, ObjPos int NOT NULL, ObjTreeModificationCntr int NOT NULL DEFAULT 0);
CREATE TABLE alcPMProjects (ProjGID uuid PRIMARY KEY, ProjCode varchar(50), ProjTitle varchar(250), ProjOwner uuid,
	ProjIsLarge int, ProjIsPublic int, ProjXtraData text, ProjType int);
CREATE TABLE alcPMWP (WPGID uuid PRIMARY KEY, WPDescr varchar(500), WPUnit varchar(10), WPPrice float, WPId varchar(20),
	WPCode varchar(50), WPHyperlink varchar(250), WPType int, WPRefGID uuid);
CREATE TABLE alcPMMeasurements (MSRMNTGID uuid PRIMARY KEY, MSRMNTProjGID uuid NOT NULL, MSRMNTDescr varchar(500),
	MSRMNTDRNGGID uuid, MSRMNTMCGID uuid, MSRMNTOwnerGID uuid, MSRMNTColor int, MSRMNTType int, MSRMNTLabel varchar(50), Value float);
CREATE TABLE alcPMMeasurementWPs (MSRMNTGID uuid NOT NULL, WPGID uuid NOT NULL,
	CONSTRAINT alcPMMeasurementWPs_I00 PRIMARY KEY (MSRMNTGID, WPGID),
	CONSTRAINT alcPMMeasurementWPs_I01 UNIQUE (WPGID, MSRMNTGID));
CREATE TABLE alcPMMeasurementInstances (MIGID uuid PRIMARY KEY, MIMsrmntGID uuid);
CREATE TABLE alcPMDrawings (DRNGGID uuid PRIMARY KEY, DRNGProjGID uuid NOT NULL, DRNGDrawingGID uuid NOT NULL);
CREATE TABLE alcPMQNTS (WPGID uuid NOT NULL, RefGID uuid NOT NULL, Quant float);
CREATE TABLE alcRTInfo (RTUserGID uuid NOT NULL, RTRefGID uuid NOT NULL, RTCode varchar(50) NOT NULL, RTInfo text);

-- The owners that the quantity owner dialog lists.
CREATE TABLE alcPMWDN (WDNGID uuid PRIMARY KEY, WDNDescr varchar(250));
CREATE TABLE alcPMPPAE (PPGID uuid PRIMARY KEY, PPNo varchar(50));
CREATE TABLE alcPMGPQntClmns (GPQCGID uuid PRIMARY KEY, GPQCDescr varchar(250));
CREATE TABLE alcPMBills (BLGID uuid PRIMARY KEY, BLDescr varchar(250));
CREATE TABLE alcPMBillUptdPrcs (BLUPGID uuid PRIMARY KEY, BLUPDescr varchar(250));
CREATE TABLE alcPMUpdtBgts (UBGID uuid PRIMARY KEY, UBDescr varchar(250));

-- The code of a work package as shown.
CREATE FUNCTION alcFnWPCode2Descr(code text, n int) RETURNS text AS 'SELECT code' LANGUAGE sql;
-- The nodes under root, at any depth, whose ObjType is in the comma-separated list types, numbered in tree order.
CREATE FUNCTION alcFnTreeOfRoot(root uuid, types text, p3 text, p4 int, p5 int, p6 text)
RETURNS TABLE (ObjGID uuid, LnNo bigint) AS $$
	WITH RECURSIVE t (ObjGID, ObjType, path) AS (
		SELECT ObjGID, ObjType, ARRAY[ObjPos] FROM alcTMTrees WHERE ObjParentGID = root
		UNION ALL
		SELECT c.ObjGID, c.ObjType, t.path || c.ObjPos FROM alcTMTrees c JOIN t ON c.ObjParentGID = t.ObjGID)
	SELECT ObjGID, row_number() OVER (ORDER BY path) FROM t WHERE ObjType = ANY (string_to_array(types, ','))
$$ LANGUAGE sql;
