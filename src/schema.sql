CREATE TABLE freeman_prodList (prodName nvarchar(50), version nvarchar(20));
CREATE TABLE freeman_prodFrameVersion (prodName nvarchar(50), prodVersion nvarchar(20), frameworkVersion nvarchar(20));
CREATE TABLE freeman_updatePatch (productName nvarchar(50), oldVersion nvarchar(20), frameworkVersion nvarchar(20), lang nvarchar(10), address nvarchar(200));
