-- The site database's status message view, as the SQL Server stand-in's SQLite table.
CREATE TABLE v_StatMsgWithInsStrings (
    RecordID INTEGER PRIMARY KEY,
    Time DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    MachineName TEXT,
    ResourceID INTEGER,
    InsString5 TEXT,
    InsString9 TEXT
);
