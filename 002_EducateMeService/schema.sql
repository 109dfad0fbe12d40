-- Database of the EducateMe service: every table and column its SQL reads or writes.
-- Make the first (plain) database file with: sqlite3 <file named by the registry entry Database> < schema.sql
CREATE TABLE settings (onlinemode VARCHAR(65535), servicehost VARCHAR(65535), username VARCHAR(65535), password VARCHAR(65535), schoolcode VARCHAR(65535), activationcode VARCHAR(65535), evaluationend VARCHAR(65535), videotimelimit INTEGER);
CREATE TABLE users (ID INTEGER PRIMARY KEY, username VARCHAR(65535), access VARCHAR(65535), timeleft INTEGER, lastcredit INTEGER, dailyallowance INTEGER, weekendallowance INTEGER, dailyrewardmax INTEGER, weekendrewardmax INTEGER, rewardstoday INTEGER, fullname VARCHAR(65535), schoolname VARCHAR(65535), grade INTEGER, allowonlyuntil INTEGER);
CREATE TABLE securityexceptions (date INTEGER, username VARCHAR(65535), details VARCHAR(65535));
CREATE TABLE vouchers (code VARCHAR(65535), reward INTEGER, expiry INTEGER);
CREATE TABLE worksheets (ID INTEGER PRIMARY KEY, name VARCHAR(65535), lastedited VARCHAR(65535), sheetsize INTEGER, data BLOB);
CREATE TABLE owns (owner INTEGER, worksheet INTEGER);
CREATE TABLE attempts (id INTEGER PRIMARY KEY, user_id INTEGER, sheet_id INTEGER, last_updated VARCHAR(65535), result NUMERIC, grade INTEGER, author_needs_result INTEGER, needs_upload INTEGER);
CREATE TABLE programs (ID INTEGER PRIMARY KEY, description VARCHAR(65535), processnames VARCHAR(65535), titlenames VARCHAR(65535), unclocked INTEGER);
CREATE TABLE programusers (program INTEGER, username VARCHAR(65535), unclocked INTEGER);
CREATE TABLE websites (url VARCHAR(65535), description VARCHAR(65535));
CREATE TABLE servers (name VARCHAR(65535), url VARCHAR(65535));
CREATE TABLE messages (ID INTEGER PRIMARY KEY, text VARCHAR(65535));
-- The one settings row: the service reads and updates it; a new install starts offline (setup mode).
INSERT INTO settings VALUES ('0', 'http://127.0.0.1:8080', '', '', '', '', '', 0);
