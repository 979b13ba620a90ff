-- The demo database of the example site (PostgreSQL): orders and customers for the grids, the lookup
-- tables for the combos, the Views and Reports that the view lookup reads, and the functions that the
-- stored-procedure query and the update callback call.
DROP TABLE IF EXISTS orders, customers, regions, views, reports CASCADE;

CREATE TABLE customers (customer varchar(40) PRIMARY KEY, city varchar(40), contact varchar(60));
INSERT INTO customers VALUES
  ('Alpine Foods', 'Zurich', 'anna@alpine.example'),
  ('Baltic Trade', 'Riga', 'boris@baltic.example'),
  ('Coastal Goods', 'Porto', 'carla@coastal.example');

CREATE TABLE regions (name varchar(20), code varchar(4));
INSERT INTO regions VALUES ('North', 'N'), ('South', 'S'), ('West', 'W');

CREATE TABLE orders (
  id int PRIMARY KEY,
  customer varchar(40) REFERENCES customers,
  region varchar(20),
  product varchar(40),
  quantity int,
  price numeric(10,2),
  amount numeric(10,2),
  orderdate timestamp,
  shipped boolean,
  email varchar(60),
  website varchar(80),
  owner varchar(20),
  note varchar(60));
INSERT INTO orders VALUES
  (1, 'Alpine Foods', 'North', 'Cheese', 10, 4.50, 45.00, '2026-01-05', true, 'anna@alpine.example', 'http://alpine.example', 'jdoe', 'Order {id} of {customer}'),
  (2, 'Alpine Foods', 'North', 'Chocolate', 3, 12.00, 36.00, '2026-01-20', false, 'anna@alpine.example', 'http://alpine.example', 'asmith', 'Order {id} of {customer}'),
  (3, 'Baltic Trade', 'South', 'Amber', 1, 250.00, 250.00, '2026-02-11', true, 'boris@baltic.example', 'http://baltic.example', 'jdoe', 'Order {id} of {customer}'),
  (4, 'Baltic Trade', 'West', 'Fish', 20, 2.25, -45.00, '2026-03-02', false, 'boris@baltic.example', 'http://baltic.example', 'asmith', 'Order {id} of {customer}'),
  (5, 'Coastal Goods', 'West', 'Wine', 6, 18.00, 108.00, '2026-03-15', true, 'carla@coastal.example', 'http://coastal.example', 'jdoe', 'Order {id} of {customer}');

CREATE TABLE views (id int PRIMARY KEY, name varchar(40), query text, sort varchar(40), description varchar(80),
  search varchar(80), viewer varchar(80), options varchar(80), footer varchar(80), fields varchar(80), position varchar(20), extra varchar(40));
INSERT INTO views VALUES
  (3, 'Shipped', 'SELECT id, customer, amount FROM orders WHERE shipped', 'id DESC', 'Orders shipped so far', '', '', '', 'Shipped orders', 'customer;amount', 'top', 'x');

CREATE TABLE reports (id int PRIMARY KEY, name varchar(40), query text, sort varchar(40), description varchar(80), groupby varchar(40), totals varchar(40));
INSERT INTO reports VALUES
  (1, 'ByRegion', 'SELECT region, customer, amount FROM orders', 'region', 'Amounts by region', 'region', 'amount');

-- the stored procedure of the query "orders_by_region;@region=West;@minquantity=5|tinyint"
CREATE OR REPLACE FUNCTION orders_by_region(region varchar, minquantity smallint)
RETURNS TABLE (id int, customer varchar, quantity int) AS $$
  SELECT o.id, o.customer, o.quantity FROM orders o WHERE o.region = $1 AND o.quantity >= $2 ORDER BY o.id
$$ LANGUAGE sql;

-- the stored procedure of the update callback "update=assign_order,@id={v},@owner={uid}"
CREATE OR REPLACE FUNCTION assign_order(id varchar, owner varchar) RETURNS void AS $$
  UPDATE orders SET owner = $2 WHERE orders.id = $1::int
$$ LANGUAGE sql;
