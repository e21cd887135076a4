-- SYSOPTS for the Oracle stand-in (SQLite): options are stored in SYSOPTS_ROWS, and the view
-- SYSOPTS adds a ROWNUM column that numbers the rows of each "Name" in insertion order, so a query
-- written for Oracle ("... WHERE "Name" = :name AND ROWNUM = 1") runs unchanged and reads the
-- first row stored for that name.
CREATE TABLE SYSOPTS_ROWS ("Name" VARCHAR2(200) NOT NULL, "Value" VARCHAR2(4000));

CREATE VIEW SYSOPTS AS
SELECT "Name", "Value", ROW_NUMBER() OVER (PARTITION BY "Name" ORDER BY rowid) AS ROWNUM
FROM SYSOPTS_ROWS;
