-- Seed of the small ERP database that the SQL Server stand-in gives each new catalog (plain SQL for SQLite).
CREATE TABLE adr__Ewid (adr_Id INTEGER PRIMARY KEY, adr_TypAdresu INTEGER, adr_Nazwa TEXT, adr_NIP TEXT);
INSERT INTO adr__Ewid VALUES (1, 8, 'Firma Testowa Sp. z o.o.', '123-456-78 90');
CREATE TABLE tw__Towar (tw_Id INTEGER PRIMARY KEY, tw_Symbol TEXT, tw_Nazwa TEXT);
INSERT INTO tw__Towar VALUES (1, 'KUB-01', 'Kubek ceramiczny'), (2, 'TAL-02', 'Talerz płaski'), (3, 'SZK-03', 'Szklanka');
CREATE TABLE tw_Cena (tc_IdTowar INTEGER, tc_CenaBrutto1 NUMERIC);
INSERT INTO tw_Cena VALUES (1, 12.3), (2, 24.99), (3, 7);
CREATE TABLE tw_Stan (st_TowId INTEGER, st_Stan NUMERIC);
INSERT INTO tw_Stan VALUES (1, 4), (2, 0), (3, 15.5);
