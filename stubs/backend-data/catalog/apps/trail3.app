{"a": "Field App", "Version": "2.1.0"}
