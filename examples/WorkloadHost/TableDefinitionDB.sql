-- Sample tables whose columns PG_WorkLoad reads from TableDefinitionDB.
CREATE TABLE Customers (id INT IDENTITY(1,1) PRIMARY KEY, name VARCHAR(100));
CREATE TABLE Orders (id INT IDENTITY(1,1) PRIMARY KEY, name VARCHAR(100), total INT, customer_id INT);
