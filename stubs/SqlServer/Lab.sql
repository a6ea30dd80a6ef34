-- A small sample source catalog, in SQL that both SQLite and SQL Server accept.
CREATE TABLE patients (id INT PRIMARY KEY, LastName NVARCHAR(100), FirstName NVARCHAR(100), BirthDate DATETIME, sex BIT);
CREATE TABLE n_contracts (id INT PRIMARY KEY, name NVARCHAR(100));
CREATE TABLE l_requests (id INT PRIMARY KEY, patientid INT, byesvalidated BIT, bnotvalidated BIT);
CREATE TABLE r_Reception_notes (id INT PRIMARY KEY, requestid INT, contractid INT, requestDate DATETIME);

INSERT INTO patients VALUES
    (1, 'Popescu', 'Ana', '1980-05-12T00:00:00', 0),
    (2, 'Ionescu', 'Mihai', '1975-11-03T00:00:00', 1),
    (3, 'Georgescu', 'Elena', '1992-02-28T00:00:00', 0);
INSERT INTO n_contracts VALUES (1, 'CAS Bucuresti'), (2, 'Private');
-- Requests 1, 2 and 4 are validated; 3 is not; 4 has no reception note.
INSERT INTO l_requests VALUES (1, 1, 1, 0), (2, 2, 1, 0), (3, 3, 0, 0), (4, 3, 1, 0);
INSERT INTO r_Reception_notes VALUES
    (10, 1, 1, '2026-11-02T08:30:00'),
    (20, 2, 2, '2026-11-03T09:15:00'),
    (30, 3, 1, '2026-11-04T10:00:00');
