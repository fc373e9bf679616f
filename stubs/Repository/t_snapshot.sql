-- Stand-in for the modelling tool's repository: its audit table t_snapshot, with audit records on fixed past days.
-- Position counts whole thousandths of a day since 1899-12-30, Notes holds the user and StrContent the affected
-- rows as XML.
CREATE TABLE t_snapshot (
	SnapshotID serial PRIMARY KEY,
	SeriesID varchar(50),
	Position integer,
	SnapshotName varchar(100),
	Notes text,
	Style varchar(25),
	ElementID varchar(50),
	ElementType varchar(50),
	StrContent text,
	BinContent1 bytea,
	BinContent2 bytea
);

INSERT INTO t_snapshot (Position, SnapshotName, Notes, Style, StrContent) VALUES
-- 2026-11-30 23:30
(46356979, 't_object', 'alice', 'UPDT', '<Rows><Row Number="1" ItemType="Class" ItemName="Order" ItemGUID="{00000000-0000-0000-0000-000000000001}"><Column Name="Name" OldValue="Ordr" NewValue="Order"/></Row></Rows>'),
-- 2026-12-01 09:00 and 09:05: two edits of one item by one user
(46357375, 't_object', 'alice', 'UPDT', '<Rows><Row Number="1" ItemType="Class" ItemName="Customer" ItemGUID="{00000000-0000-0000-0000-00000000000A}"><Column Name="Name" OldValue="Client" NewValue="Customer"/></Row></Rows>'),
(46357378, 't_object', 'alice', 'UPDT', '<Rows><Row Number="1" ItemType="Class" ItemName="Customer" ItemGUID="{00000000-0000-0000-0000-00000000000A}"><Column Name="Name" OldValue="Customer" NewValue="CustomerAccount"/><Column Name="Stereotype" NewValue="entity"/></Row></Rows>'),
-- 2026-12-01 10:00: one record of two rows
(46357416, 't_connector', 'bob', 'INST', '<Rows><Row Number="1" ItemType="Association" ItemName="places" ItemGUID="{00000000-0000-0000-0000-00000000000B}"><Column Name="Direction" NewValue="Source -&gt; Destination"/></Row><Row Number="2" ItemType="Association" ItemName="owns" ItemGUID="{00000000-0000-0000-0000-00000000000C}"><Column Name="Direction" NewValue="Unspecified"/></Row></Rows>'),
-- 2026-12-01 11:00: the same item edited by another user
(46357458, 't_object', 'bob', 'UPDT', '<Rows><Row Number="1" ItemType="Class" ItemName="Customer" ItemGUID="{00000000-0000-0000-0000-00000000000A}"><Column Name="Note" OldValue="" NewValue="A buyer"/></Row></Rows>'),
-- 2026-12-02 14:00
(46358583, 't_diagram', 'alice', 'DELT', '<Rows><Row Number="1" ItemType="Diagram" ItemName="Overview" ItemGUID="{00000000-0000-0000-0000-00000000000D}"><Column Name="Name" OldValue="Overview"/></Row></Rows>'),
-- 2026-12-02 15:00: a style that is not supported
(46358625, 't_object', 'carol', 'BLKU', '<Rows><Row Number="1" ItemType="Package" ItemName="Model" ItemGUID="{00000000-0000-0000-0000-00000000000E}"><Column Name="Locked" OldValue="0" NewValue="1"/></Row></Rows>'),
-- 2026-12-02 23:55: a table that is not supported
(46358996, 't_attribute', 'carol', 'UPDT', '<Rows><Row Number="1" ItemType="Attribute" ItemName="id" ItemGUID="{00000000-0000-0000-0000-00000000000F}"><Column Name="Type" OldValue="int" NewValue="long"/></Row></Rows>'),
-- 2026-12-03 08:00
(46359333, 't_object', 'alice', 'UPDT', '<Rows><Row Number="1" ItemType="Class" ItemName="Invoice" ItemGUID="{00000000-0000-0000-0000-000000000010}"><Column Name="Name" OldValue="Bill" NewValue="Invoice"/></Row></Rows>');
