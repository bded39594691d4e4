-- A stand-in for SQL Server's Northwind database: its Customers and Orders tables, with a few rows, on SQLite.
-- Dates are stored as text in the one form that TdsServer.cs converts every datetime to.
CREATE TABLE Customers (CustomerID nchar(5) PRIMARY KEY, CompanyName nvarchar(40) NOT NULL, ContactName nvarchar(30),
  ContactTitle nvarchar(30), Address nvarchar(60), City nvarchar(15), Region nvarchar(15), PostalCode nvarchar(10),
  Country nvarchar(15), Phone nvarchar(24), Fax nvarchar(24), RegionID int);
CREATE TABLE Orders (OrderID integer PRIMARY KEY AUTOINCREMENT, CustomerID nchar(5) REFERENCES Customers (CustomerID),
  EmployeeID int, OrderDate datetime, RequiredDate datetime, ShippedDate datetime, ShipVia int, Freight money,
  ShipName nvarchar(40), ShipAddress nvarchar(60), ShipCity nvarchar(15), ShipRegion nvarchar(15),
  ShipPostalCode nvarchar(10), ShipCountry nvarchar(15));
INSERT INTO Customers (CustomerID, CompanyName, ContactName, City, Country) VALUES
  ('ALFKI', 'Alfreds Futterkiste', 'Maria Anders', 'Berlin', 'Germany'),
  ('ANATR', 'Ana Trujillo Emparedados y helados', 'Ana Trujillo', 'México D.F.', 'Mexico'),
  ('BONAP', 'Bon app''', 'Laurence Lebihan', 'Marseille', 'France');
INSERT INTO Orders (OrderID, CustomerID, EmployeeID, OrderDate, ShipVia, Freight, ShipName, ShipCity, ShipCountry) VALUES
  (10643, 'ALFKI', 6, '1997-08-25 00:00:00.000', 1, 29.46, 'Alfreds Futterkiste', 'Berlin', 'Germany'),
  (10692, 'ALFKI', 4, '1997-10-03 00:00:00.000', 2, 61.02, 'Alfred''s Futterkiste', 'Berlin', 'Germany'),
  (10308, 'ANATR', 7, '1996-09-18 00:00:00.000', 3, 1.61, 'Ana Trujillo Emparedados y helados', 'México D.F.', 'Mexico'),
  (10331, 'BONAP', 9, '1996-10-16 00:00:00.000', 1, 10.19, 'Bon app''', 'Marseille', 'France');
