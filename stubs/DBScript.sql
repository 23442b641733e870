-- Stand-in for the host's DBScript: the T-SQL of the schema parts that cxnHost's upgrades ask for.
GO
CREATE TABLE [dbo].[alcPMFolders] (
	[FldrGID] [uniqueidentifier] NOT NULL PRIMARY KEY,
	[FldrProjId] [uniqueidentifier] NOT NULL,
	[FldrParentGID] [uniqueidentifier] NOT NULL,
	[FldrName] [nvarchar](250) NULL
)
GO
CREATE TABLE [dbo].[alcTMTreesEx] (
	[ObjGID] [uniqueidentifier] NOT NULL PRIMARY KEY,
	[ObjParentGID] [uniqueidentifier] NOT NULL,
	[ObjType] [nvarchar](10) NOT NULL,
	[ObjPos] [int] NOT NULL
)
GO
CREATE TABLE [dbo].[alcPMMsrmntParams] (
	[MPGID] [uniqueidentifier] NOT NULL PRIMARY KEY,
	[MPMsrmntId] [uniqueidentifier] NOT NULL,
	[MPName] [nvarchar](50) NULL,
	[MPValue] [float] NULL
)
GO
CREATE TABLE [dbo].[alcPMMsrmntFormulae] (
	[MFGID] [uniqueidentifier] NOT NULL PRIMARY KEY,
	[MFDescr] [nvarchar](250) NULL,
	[MFFormula] [ntext] NULL
)
GO
CREATE TABLE [dbo].[alcPMMsrmntRebarElements] (
	[MREGID] [uniqueidentifier] NOT NULL PRIMARY KEY,
	[MREProjId] [uniqueidentifier] NOT NULL,
	[MREMsrmntId] [uniqueidentifier] NOT NULL,
	[MREWBSId] [uniqueidentifier] NOT NULL,
	[MREWeight] [float] NULL
)
GO
ALTER TABLE [dbo].[alcPMMeasurementWPs] ADD CONSTRAINT [alcPMMeasurementWPs_I00] PRIMARY KEY ([ProjGID], [MSRMNTGID], [WPGID])
GO
ALTER TABLE [dbo].[alcPMMeasurementWPs] ADD CONSTRAINT [alcPMMeasurementWPs_I01] UNIQUE ([ProjGID], [WPGID], [MSRMNTGID])
GO
