-- The School database that the data access layer (DL_Main, DL_Security) uses: tables, stored procedures, ShamsiDate.
CREATE TABLE tblCity (CityCode int PRIMARY KEY, CityName nvarchar(50) NOT NULL);
CREATE TABLE tblShobe (ShobeCode int PRIMARY KEY, ShobeName nvarchar(50) NOT NULL, CityCode int NOT NULL REFERENCES tblCity (CityCode));
CREATE TABLE tblUserGroup (UserGroupId int PRIMARY KEY, UserGroupName nvarchar(50) NOT NULL, ShobeCode int NOT NULL DEFAULT 0);
CREATE TABLE tblUserAccount (UserAccountId int IDENTITY(1,1) PRIMARY KEY, UserName nvarchar(50) NOT NULL,
    UserGroupCode int NOT NULL REFERENCES tblUserGroup (UserGroupId), Password nvarchar(200), IEpwd nvarchar(200),
    Status bit NOT NULL DEFAULT 1, Name nvarchar(100), PersonCode bigint NOT NULL DEFAULT 0, Jensiat int NOT NULL DEFAULT 0,
    RollCallPermission bit NOT NULL DEFAULT 0, IfEntryToSystem bit NOT NULL DEFAULT 0);
CREATE TABLE tblMethodCode (MethodCode int PRIMARY KEY, MethodDescription nvarchar(100), MethodGrp nvarchar(50), MethodGrpCode int);
CREATE TABLE tblJuncAccount (UserAccountId int NOT NULL REFERENCES tblUserAccount (UserAccountId),
    MethodCode int NOT NULL REFERENCES tblMethodCode (MethodCode));
CREATE TABLE tblJuncGroup (UserGrouptId int NOT NULL REFERENCES tblUserGroup (UserGroupId),
    MethodCode int NOT NULL REFERENCES tblMethodCode (MethodCode));
CREATE TABLE TmpUserMethodList (UserAccountId int, MethodId int, MethodDesc nvarchar(100), MethodGrp nvarchar(50),
    MethodGrpCode int, State bit NOT NULL DEFAULT 0);
CREATE TABLE tblAccessUserCustomer (userId int NOT NULL REFERENCES tblUserAccount (UserAccountId), perCode bigint NOT NULL);
CREATE TABLE tblEventLogs (EventLogId int IDENTITY(1,1) PRIMARY KEY, UserId int NOT NULL REFERENCES tblUserAccount (UserAccountId),
    EventDate datetime, EventDescription nvarchar(500), CodeTypeOperation int, CodeType int);
CREATE TABLE tblLableTranslate (LanCode int NOT NULL, FormName nvarchar(50) NOT NULL, name nvarchar(50) NOT NULL, translate nvarchar(500));
CREATE TABLE tblSchoolPersonService (PersonCode bigint NOT NULL, ServiceCode int NOT NULL);
CREATE TABLE tblRelatedLessonActivity (SubPrgCode int NOT NULL, ActivityCode int NOT NULL);
GO
CREATE FUNCTION dbo.ShamsiDate (@date datetime) RETURNS nvarchar(10)
AS
BEGIN
    RETURN FORMAT(@date, 'yyyy/MM/dd', 'fa-IR')
END
GO
CREATE PROCEDURE sp_DisplayLableTranslate @LanCode int, @formname nvarchar(50)
AS
SELECT name, translate FROM tblLableTranslate WHERE LanCode = @LanCode AND FormName = @formname;
GO
CREATE PROCEDURE sp_SetUserLogin1 @userName nvarchar(50), @password nvarchar(200)
AS
SELECT a.UserAccountId, a.UserName, a.Password AS password, a.UserGroupCode, g.UserGroupId, g.UserGroupName, g.ShobeCode,
    a.PersonCode, a.Name, a.Jensiat, a.RollCallPermission
FROM tblUserAccount a INNER JOIN tblUserGroup g ON g.UserGroupId = a.UserGroupCode
WHERE a.UserName = @userName AND a.Password = @password;
GO
CREATE PROCEDURE sp_UpdateLoginUser @id int
AS
UPDATE tblUserAccount SET IfEntryToSystem = 1 WHERE UserAccountId = @id;
GO
CREATE PROCEDURE sp_SetPermission @id int
AS
SELECT MethodCode FROM tblJuncAccount WHERE UserAccountId = @id
UNION
SELECT j.MethodCode FROM tblJuncGroup j INNER JOIN tblUserAccount a ON a.UserGroupCode = j.UserGrouptId WHERE a.UserAccountId = @id;
GO
CREATE PROCEDURE sp_ListOnlyUser
AS
SELECT UserAccountId, UserName, Name, UserGroupCode, Status FROM tblUserAccount ORDER BY UserName;
GO
CREATE PROCEDURE sp_TmpUserMethodListDelete
AS
DELETE FROM TmpUserMethodList;
GO
CREATE PROCEDURE sp_CheckForGroupExistance @grpName nvarchar(50)
AS
SELECT COUNT(*) FROM tblUserGroup WHERE UserGroupName = @grpName;
GO
CREATE PROCEDURE sp_InsertUserGroup @grpId int, @grpName nvarchar(50)
AS
INSERT INTO tblUserGroup (UserGroupId, UserGroupName) VALUES (@grpId, @grpName);
GO
CREATE PROCEDURE sp_CheckForGroupDuplicate @grpId int, @grpName nvarchar(50)
AS
SELECT COUNT(*) FROM tblUserGroup WHERE UserGroupName = @grpName AND UserGroupId <> @grpId;
GO
CREATE PROCEDURE sp_UpdateUserGroup @grpId int, @grpName nvarchar(50), @grpCode int
AS
UPDATE tblUserGroup SET UserGroupName = @grpName WHERE UserGroupId = @grpId;
GO
CREATE PROCEDURE sp_CheckForGroupAccountExistance @id int
AS
SELECT COUNT(*) FROM tblUserAccount WHERE UserGroupCode = @id;
GO
CREATE PROCEDURE sp_DeleteUserGroup @id int
AS
DELETE FROM tblJuncGroup WHERE UserGrouptId = @id;
DELETE FROM tblUserGroup WHERE UserGroupId = @id;
GO
CREATE PROCEDURE sp_ListGroupUser
AS
SELECT g.UserGroupId, g.UserGroupName, a.UserAccountId, a.UserName
FROM tblUserGroup g LEFT JOIN tblUserAccount a ON a.UserGroupCode = g.UserGroupId ORDER BY g.UserGroupId;
GO
CREATE PROCEDURE sp_ListUserGroups
AS
SELECT UserGroupId, UserGroupName, ShobeCode FROM tblUserGroup ORDER BY UserGroupId;
GO
CREATE PROCEDURE sp_ListOnlyGroups
AS
SELECT UserGroupId, UserGroupName FROM tblUserGroup ORDER BY UserGroupName;
GO
CREATE PROCEDURE sp_ListCity
AS
SELECT CityCode, CityName FROM tblCity ORDER BY CityName;
GO
CREATE PROCEDURE sp_ListShobe
AS
SELECT ShobeCode, ShobeName, CityCode FROM tblShobe ORDER BY ShobeName;
GO
CREATE PROCEDURE sp_ListLog
AS
SELECT l.EventLogId, l.EventDate, l.EventDescription, l.CodeTypeOperation, l.CodeType, l.UserId, a.UserName
FROM tblEventLogs l INNER JOIN tblUserAccount a ON a.UserAccountId = l.UserId ORDER BY l.EventLogId;
GO
CREATE PROCEDURE sp_InsertSchoolPersonService @PersonCode bigint, @ServiceCode int
AS
INSERT INTO tblSchoolPersonService (PersonCode, ServiceCode) VALUES (@PersonCode, @ServiceCode);
GO
CREATE PROCEDURE sp_DelSchoolPersonService @PersonCode bigint, @ServiceCode int
AS
DELETE FROM tblSchoolPersonService WHERE PersonCode = @PersonCode AND ServiceCode = @ServiceCode;
GO
CREATE PROCEDURE sp_InsertRelatedLessonActivity @SubPrgCode int, @ActivityCode int
AS
INSERT INTO tblRelatedLessonActivity (SubPrgCode, ActivityCode) VALUES (@SubPrgCode, @ActivityCode);
GO
CREATE PROCEDURE sp_DeleteRelatedActivity @SubPrgCode int
AS
DELETE FROM tblRelatedLessonActivity WHERE SubPrgCode = @SubPrgCode;
GO
