-- Tables that the Worker fills, in the column order of its DataTables (SqlBulkCopy maps columns by ordinal),
-- the Users table, and the procedure SYNCUSERS that keeps Users in step with IDENTITIES.
CREATE TABLE IDENTITIES (
    cn nvarchar(100),
    plasecFname nvarchar(100),
    plasecMI nvarchar(100),
    plasecLname nvarchar(100),
    plasecIdstatus nvarchar(10),
    modifyTimestamp datetime
);

CREATE TABLE Identities_Groups (
    cn_identities nvarchar(100),
    cn_groups nvarchar(100)
);

CREATE TABLE Groups (
    cn nvarchar(100),
    plasecName nvarchar(200)
);

CREATE TABLE Token (
    cn nvarchar(100),
    plasecInternalnumber nvarchar(100),
    plasecTokenstatus nvarchar(10)
);

CREATE TABLE Users (
    cn nvarchar(100) PRIMARY KEY,
    FirstName nvarchar(100),
    MiddleName nvarchar(100),
    LastName nvarchar(100)
);
GO

CREATE PROCEDURE SYNCUSERS AS
    DELETE FROM Users WHERE cn NOT IN (SELECT cn FROM IDENTITIES);

    UPDATE Users SET
        FirstName = (SELECT i.plasecFname FROM IDENTITIES i WHERE i.cn = Users.cn),
        MiddleName = (SELECT i.plasecMI FROM IDENTITIES i WHERE i.cn = Users.cn),
        LastName = (SELECT i.plasecLname FROM IDENTITIES i WHERE i.cn = Users.cn);

    INSERT INTO Users (cn, FirstName, MiddleName, LastName)
        SELECT cn, plasecFname, plasecMI, plasecLname FROM IDENTITIES
        WHERE cn NOT IN (SELECT cn FROM Users);
GO
