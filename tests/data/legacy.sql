-- The legacy SQL Server database of the product's older versions, as /importFromSql reads it.
-- Load it into the stand-in: dotnet run --project stubs/SqlServer -- 14330 tests/data/legacy.sql
-- The anonymized row of `events` was made with /anonpass1:alpha /anonpass2:beta.
USE legacy;

CREATE TABLE system_events (DATE datetime, TIME datetime, MONITORED_MACHINE nvarchar(64), SOURCE_DEVICE nvarchar(256), EVENT_ID int, DESCRIPTION_ID int, SYS_TAGS nvarchar(2000), EXT_TAGS nvarchar(4000), ANON_FIELDS bigint);
CREATE TABLE application_events (DATE datetime, TIME datetime, MONITORED_MACHINE nvarchar(64), SOURCE_DEVICE nvarchar(256), EVENT_ID int, DESCRIPTION_ID int, SYS_TAGS nvarchar(2000), EXT_TAGS nvarchar(4000), ANON_FIELDS bigint);
CREATE TABLE custom_logs (DATE datetime, TIME datetime, MONITORED_MACHINE nvarchar(64), SOURCE_DEVICE nvarchar(256), EVENT_ID int, DESCRIPTION_ID int, SYS_TAGS nvarchar(2000), EXT_TAGS nvarchar(4000), ANON_FIELDS bigint);
CREATE TABLE directory_events (DATE datetime, TIME datetime, MONITORED_MACHINE nvarchar(64), SOURCE_DEVICE nvarchar(256), EVENT_ID int, DESCRIPTION_ID int, SYS_TAGS nvarchar(2000), EXT_TAGS nvarchar(4000), ANON_FIELDS bigint);
CREATE TABLE dns_events (DATE datetime, TIME datetime, MONITORED_MACHINE nvarchar(64), SOURCE_DEVICE nvarchar(256), EVENT_ID int, DESCRIPTION_ID int, SYS_TAGS nvarchar(2000), EXT_TAGS nvarchar(4000), ANON_FIELDS bigint);
CREATE TABLE events (DATE datetime, TIME datetime, MONITORED_MACHINE nvarchar(64), SOURCE_DEVICE nvarchar(256), EVENT_ID int, DESCRIPTION_ID int, SYS_TAGS nvarchar(2000), EXT_TAGS nvarchar(4000), ANON_FIELDS bigint);
CREATE TABLE file_replication_events (DATE datetime, TIME datetime, MONITORED_MACHINE nvarchar(64), SOURCE_DEVICE nvarchar(256), EVENT_ID int, DESCRIPTION_ID int, SYS_TAGS nvarchar(2000), EXT_TAGS nvarchar(4000), ANON_FIELDS bigint);

INSERT INTO system_events VALUES ('2019-05-14', '1980-01-01 08:00:00', N'SRV01', N'srv01', 7036, 7036, N'%@00@SRV01~00~%%@01@S-1-5-18~01~%', N'%@20@Spooler~20~%', 0);
INSERT INTO application_events VALUES ('2019-05-14', '1980-01-01 08:01:00', N'SRV01', N'srv01', 1000, 1000, N'%@00@SRV01~00~%%@01@S-1-5-18~01~%', N'%@20@app.exe~20~%', 0);
INSERT INTO custom_logs VALUES ('2019-05-14', '1980-01-01 08:02:00', N'SRV01', N'srv01', 1, 1, N'%@00@SRV01~00~%%@01@S-1-5-18~01~%', N'', 0);
INSERT INTO directory_events VALUES ('2019-05-14', '1980-01-01 08:03:00', N'DC01', N'dc01', 1644, 1644, N'%@00@DC01~00~%%@01@S-1-5-18~01~%', N'', 0);
INSERT INTO dns_events VALUES ('2019-05-14', '1980-01-01 08:04:00', N'DC01', N'dc01', 2, 2, N'%@00@DC01~00~%%@01@S-1-5-18~01~%', N'', NULL);
INSERT INTO events VALUES
    ('2019-05-14', '1980-01-01 09:00:00', N'SRV01', N'srv01', 4624, 4624, N'%@00@SRV01~00~%%@01@S-1-5-21-1001~01~%', N'%@20@C:\report.txt~20~%%@21@4711~21~%', 0),
    ('2019-05-14', '1980-01-01 09:05:00', N'SRV02', N'WCc850RnxnVx6xzkqFtyeSKyXUXJtkmCxIVZYV7Jmmg=', 4625, 4625, N'%@00@dDa2p556Mw9RiGsc3bhZjLiZwwU1LKAPqNk5ErRVBes=~00~%%@01@1EsCjBLXQfBJcfuS2BOEkvL6pS1bTWyVv9G+o94Y4s8=~01~%', N'%@20@SpYXscmSq3irBt7weOSsDVAql1eRMbTvhQuQD9TPDhY=~20~%%@21@4712~21~%', 513);
INSERT INTO file_replication_events VALUES ('2019-05-14', '1980-01-01 08:05:00', N'DC01', N'dc01', 13516, 13516, N'%@00@DC01~00~%%@01@S-1-5-18~01~%', N'', 0);

CREATE TABLE oracle_audit (DATE datetime, TIME datetime, TIMESTAMP datetime, ACTION nvarchar(64), MONITORED_MACHINE nvarchar(64), SOURCE_DEVICE nvarchar(256), SESSION_ID bigint, RETURN_CODE bigint, ANON_FIELDS bigint);
INSERT INTO oracle_audit VALUES (NULL, NULL, '2019-05-14 10:15:00', N'LOGON', N'ORA01', N'ora01', 1001, 0, 0);

CREATE TABLE snmp_traps (DATE datetime, TIME datetime, MONITORED_MACHINE nvarchar(64), SOURCE_DEVICE nvarchar(256), SNMP_VERSION int, TRAP_DATA nvarchar(4000));
INSERT INTO snmp_traps VALUES ('2019-05-14', '1980-01-01 11:00:00', N'SRV01', N'10.0.0.7', 2, N'@sysUpTime@12345~sysUpTime~@ifIndex@2~ifIndex~');

CREATE TABLE sql_server_audit (DATE datetime, TIME datetime, MONITORED_MACHINE nvarchar(64), SOURCE_DEVICE nvarchar(256), EVENT_ID int, DATABASE_ID bigint, EXT_TAGS nvarchar(4000), ANON_FIELDS bigint);
INSERT INTO sql_server_audit VALUES ('2019-05-14', '1980-01-01 12:00:00', N'SQL01', N'sql01', 33205, 1, N'%@30@master~30~%%@31@SELECT 1~31~%', 0);

CREATE TABLE syslog_messages (DATE datetime, TIME datetime, MONITORED_MACHINE nvarchar(64), SOURCE_DEVICE nvarchar(256), SEVERITY int, FACILITY int, MESSAGE nvarchar(4000));
INSERT INTO syslog_messages VALUES ('2019-05-14', '1980-01-01 13:00:00', N'SRV01', N'10.0.0.9', 3, 4, N'disk full');

CREATE TABLE w3celfs (W3CELF_ID int, VERSION nvarchar(16), SOFTWARE nvarchar(256), FILE_NAME nvarchar(1000));
INSERT INTO w3celfs VALUES (1, N'1.0', N'Microsoft Internet Information Services 10.0', N'u_ex190514.log');
CREATE TABLE w3celf_extra_fields (FIELD_ID int, FIELD_NAME nvarchar(256));
INSERT INTO w3celf_extra_fields VALUES (1, N'computer'), (2, N'event-id'), (3, N'cs-method');
CREATE TABLE w3celf_entries (W3CELF_ID int, DATE datetime, TIME datetime, MONITORED_MACHINE nvarchar(64), EXTRA_FIELDS nvarchar(4000));
INSERT INTO w3celf_entries VALUES (1, '2019-05-14', '1980-01-01 14:00:00', N'WEB01', N'%1@10.0.0.5~1~%2@200~2~%3@GET~3~');

CREATE TABLE descriptions (DESCRIPTION_ID int, EVENT_ID int, DESCRIPTION nvarchar(4000), SOURCE_HASH nvarchar(64), TEMPLATE nvarchar(4000), FLAGS int);
INSERT INTO descriptions VALUES
    (4624, 4624, N'An account was successfully logged on.', N'a1b2', N'An account was successfully logged on. %1', 0),
    (4625, 4625, N'An account failed to log on.', N'a1b2', N'An account failed to log on. %1', 0);
